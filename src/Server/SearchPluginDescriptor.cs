/*
 * Describes the server plugin to the platform, with every value taken from Global, no default
 * configuration, and one role instance at most.
 */
using System;
using System.Collections.Generic;
using Genetec.Sdk.Plugin;
using Genetec.Sdk.Plugin.Interfaces;

namespace SmartSearch.Plugin.Server
{
  // Client and server plugin must have different descriptors.
  internal class SearchPluginDescriptor : PluginDescriptor
  {
    public static Guid PluginId { get; } = Global.SearchPluginId;

    public override string Description => Global.SearchPluginDescription;

    public override string Name => Global.SearchPluginName;

    public override Guid PluginGuid => Global.SearchPluginId;

    public override string? SpecificDefaultConfig => null;

    /// <summary>
    /// The platform allows only one role of this plugin.
    /// </summary>
    public override bool IsSingleInstance => true;

    public override List<string> ApplicationId => Global.ApplicationId;
  }
}
