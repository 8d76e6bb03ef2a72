/*
 * Source of broadcast audio: a stored file or text-to-speech.
 */
namespace SmartSearch.Plugin.Client.CustomConfig
{
    public enum AudioKind
    {
        AudioFile,
        TextToSpeech
    }
}
