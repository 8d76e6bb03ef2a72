// Stand-in of the platform SDK, written from the project's calls: a privilege the client module registers.
using System;
using System.Windows.Media;

namespace Genetec.Sdk.Privileges
{
  public class PrivilegeRegistration
  {
    public PrivilegeRegistration(Guid id, PrivilegeType type, string name, string description, int priority, ImageSource icon, Guid parent)
    {
      Id = id;
      Type = type;
      Name = name;
      Description = description;
      Priority = priority;
      Parent = parent;
    }

    public Guid Id { get; }
    public PrivilegeType Type { get; }
    public string Name { get; }
    public string Description { get; }
    public int Priority { get; }
    public Guid Parent { get; }
  }
}
