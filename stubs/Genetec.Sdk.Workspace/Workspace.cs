// Stand-in of the platform SDK, written from the project's calls: the workspace a client module is loaded into (compile only).
using System;
using System.Collections.Generic;
using System.Globalization;
using Genetec.Sdk.Workspace.Components;
using Genetec.Sdk.Workspace.Tasks;

namespace Genetec.Sdk.Workspace
{
  public class Workspace
  {
    public ApplicationType ApplicationType { get; set; }
    public IEngine Sdk { get; set; }
    public CultureInfo Culture { get; set; }
    public TaskCollection Tasks { get; } = new TaskCollection();
    public ComponentCollection Components { get; } = new ComponentCollection();
    public ServiceProvider Services { get; } = new ServiceProvider();
  }

  public class ServiceProvider
  {
    /// <summary>
    /// Nothing in this stub ever adds to this dictionary, so Get always returns null, where the
    /// platform's workspace hands out the services it hosts.
    /// </summary>
    private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

    public T Get<T>() where T : class
    {
      _services.TryGetValue(typeof(T), out var service);
      return service as T;
    }
  }
}

namespace Genetec.Sdk.Workspace.Modules
{
  public abstract class Module
  {
    public Workspace Workspace { get; set; }

    public abstract void Load();
    public abstract void Unload();
  }
}

namespace Genetec.Sdk.Workspace.Components
{
  public class Component
  {
    public Workspace Workspace { get; private set; }

    public virtual string Name => GetType().Name;

    public void Initialize(Workspace workspace)
    {
      Workspace = workspace;
    }
  }

  public class ComponentCollection
  {
    /// <summary>
    /// Register and Unregister ignore the component in this stub, where the platform's workspace
    /// adds it to, or removes it from, the components it runs.
    /// </summary>
    public void Register(Component component) { }

    public void Unregister(Component component) { }
  }
}

namespace Genetec.Sdk.Workspace.Components.TileWidget
{
  public abstract class TileWidgetBuilder : Component
  {
    public virtual string Title => null;
    public abstract Guid UniqueId { get; }
    public abstract TileWidget CreateView();
    public abstract bool IsSupported(TilePluginContext context);
  }

  public abstract class TileWidget
  {
    public abstract System.Windows.UIElement View { get; }
  }

  public class TilePluginContext
  {
    public Pages.Contents.PageContent Content { get; set; }
    public Pages.Contents.ContentGroup ContentGroup { get; set; }
  }
}

namespace Genetec.Sdk.Workspace.Components.CustomAction
{
  public abstract class CustomActionBuilder : Component
  {
    public abstract Guid CustomActionType { get; }
    public abstract CustomActionView CreateView();
    public abstract bool IsSupported(CustomActionContext context);
  }

  public class CustomActionContext
  {
  }

  public abstract class CustomActionView : System.Windows.Controls.UserControl
  {
    public Workspace Workspace { get; private set; }
    public string ActionName { get; set; }
    public string ActionDescription { get; set; }
    public ICollection<Guid> Recipients { get; } = new List<Guid>();

    public void Initialize(Workspace workspace)
    {
      Workspace = workspace;
    }

    protected abstract string Serialize();
    protected abstract void Deserialize(string payload);
  }
}

namespace Genetec.Sdk.Workspace.ContextualAction
{
  public abstract class ContextualAction
  {
    public Workspace Workspace { get; private set; }
    public string Name { get; set; }
    public System.Windows.Media.ImageSource Icon { get; set; }
    public virtual Guid Group => Guid.Empty;
    public abstract Guid Id { get; }
    public virtual int Priority => 0;

    public void Initialize(Workspace workspace)
    {
      Workspace = workspace;
    }

    public abstract bool CanExecute(ContextualActionContext context);
    public abstract bool Execute(ContextualActionContext context);
  }

  public abstract class ContextualActionGroup
  {
    public Workspace Workspace { get; private set; }
    public string Name { get; set; }
    public System.Windows.Media.ImageSource Icon { get; set; }
    public abstract Guid Id { get; }
    public virtual int Priority => 0;

    public void Initialize(Workspace workspace)
    {
      Workspace = workspace;
    }
  }

  public class ContextualActionContext
  {
  }

  public class EntityBrowserContextualActionContext : ContextualActionContext
  {
    public IList<Guid> SelectedEntities { get; } = new List<Guid>();
  }

  public class MapContextualActionContext : ContextualActionContext
  {
    public IList<Guid> SelectedEntities { get; } = new List<Guid>();
  }

  public class TileContextualActionContext : ContextualActionContext
  {
    public TileState State { get; set; }
  }

  public class TileState
  {
    public Pages.Contents.ContentGroup Content { get; set; }
  }
}

namespace Genetec.Sdk.Workspace.Services
{
  public interface IConfigurationService
  {
    void Register(Pages.ConfigPage page);
  }

  public interface IBackgroundProcessNotificationService
  {
    void Notify(string message);
    Guid AddProcess(string name, System.Windows.Media.ImageSource image);
    void EndProcess(Guid id, BackgroundProcessResult result, string message);
  }

  public interface IContextualActionsService
  {
    void Register(ContextualAction.ContextualActionGroup group);
    void Register(ContextualAction.ContextualAction action);
    void Unregister(ContextualAction.ContextualAction action);
  }
}

namespace Genetec.Sdk.Workspace.Tasks
{
  public class TaskBase
  {
    public Workspace Workspace { get; private set; }

    public void Initialize(Workspace workspace)
    {
      Workspace = workspace;
    }
  }

  public class CreatePageTask<TPage> : TaskBase
  {
  }

  public class TaskCollection
  {
    /// <summary>
    /// The task is ignored in this stub, where the platform adds it to the workspace's tasks.
    /// </summary>
    public void Register(TaskBase task) { }
  }
}

namespace Genetec.Sdk.Workspace.Controls
{
  public static class ImportedNamespace { }
}
