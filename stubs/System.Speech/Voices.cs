// Runtime stand-in of the System.Speech voice types the project reads, filled from `espeak-ng --voices`.
namespace System.Speech.Synthesis
{
    public enum VoiceGender
    {
        NotSet,
        Male,
        Female,
        Neutral
    }

    public enum VoiceAge
    {
        NotSet = 0,
        Child = 10,
        Teen = 15,
        Adult = 30,
        Senior = 65
    }

    public class VoiceInfo
    {
        internal VoiceInfo(string name, string description, VoiceGender gender, VoiceAge age, string espeakVoice)
        {
            Name = name;
            Description = description;
            Gender = gender;
            Age = age;
            EspeakVoice = espeakVoice;
        }

        public string Name { get; }
        public string Description { get; }
        public VoiceGender Gender { get; }
        public VoiceAge Age { get; }

        // The voice file name espeak-ng takes with -v.
        internal string EspeakVoice { get; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo voiceInfo)
        {
            VoiceInfo = voiceInfo;
        }

        public VoiceInfo VoiceInfo { get; }
        public bool Enabled { get; } = true;
    }
}
