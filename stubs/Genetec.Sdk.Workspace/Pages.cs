// Stand-in of the platform SDK, written from the project's calls: workspace pages and page contents (compile only).
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Genetec.Sdk.Workspace.Pages
{
  public abstract class ConfigPage
  {
    public Workspace Workspace { get; private set; }
    public bool IsVisible { get; set; } = true;
    public int Priority { get; set; }
    public bool IsDirty { get; set; }
    public UIElement View { get; set; }

    protected virtual string Name => null;
    protected virtual ImageSource Image => null;
    protected virtual EntityType EntityType => EntityType.None;
    protected virtual Guid Entity { get; set; }

    public void Initialize(Workspace workspace)
    {
      Workspace = workspace;
      Initialize();
    }

    protected virtual void Initialize() { }
    protected virtual void Refresh() { }
    protected virtual void BeforeSave(bool beforeUnloading, out bool cancelSaveOperation) { cancelSaveOperation = false; }
    protected virtual void Save() { }
    protected virtual void Activate() { }
    protected virtual void Deactivate() { }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public class PageAttribute : Attribute
  {
    public PageAttribute(Type descriptor) { Descriptor = descriptor; }
    public Type Descriptor { get; }
  }

  public abstract class PageDescriptor
  {
    public abstract Guid Type { get; }
    public abstract string Name { get; }
    public virtual string Description => null;
    public virtual Guid CategoryId => Guid.Empty;
    public virtual TaskIconColor IconColor => TaskIconColor.White;
    public virtual ImageSource Icon => null;
    public virtual ImageSource Thumbnail => null;
    public virtual bool AllowOfflineExecution => false;
    public virtual bool HasPrivilege() => true;
  }

  public enum TaskIconColor { White }

  public enum ReportFieldType { String, DateTime, Message, Image }

  public class ReportField
  {
    public ReportFieldType Type { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public bool IsSource { get; set; }
    public int InitialWidth { get; set; }
    public bool IsVisible { get; set; }
    public int ImageMaxHeight { get; set; }
    public int ImageMaxWidth { get; set; }
  }

  /// <summary>The custom filter of a report page; FilterData is the text the query carries to the server.</summary>
  public abstract class ReportFilter : System.Windows.Controls.UserControl
  {
    public event EventHandler Modified;

    protected virtual string FilterName => null;
    protected virtual string FilterData { get; set; }

    protected void OnModified()
    {
      Modified?.Invoke(this, EventArgs.Empty);
    }
  }

  public abstract class ReportPage
  {
    public abstract List<ReportField> Fields { get; }
    public virtual bool SupportsTiles => false;
    public virtual bool SupportsCharts => false;
    protected virtual ReportFilter CustomFilter => null;
    protected virtual bool DisplayTimeRangeFilter => false;
    protected virtual bool DisplayEntityFilter => false;
    protected virtual List<EntityType> EntityTypes => new List<EntityType>();
  }
}

namespace Genetec.Sdk.Workspace.Pages.Contents
{
  public class PageContent : DependencyObject
  {
  }

  public class EntityContent : PageContent
  {
    public Guid EntityId { get; set; }
  }

  public class VideoContent : EntityContent
  {
    public static readonly DependencyProperty VideoModeProperty =
      DependencyProperty.Register(nameof(VideoMode), typeof(VideoMode), typeof(VideoContent));

    public VideoMode VideoMode
    {
      get { return (VideoMode)GetValue(VideoModeProperty); }
      set { SetValue(VideoModeProperty, value); }
    }
  }

  public class ContentGroup
  {
    public PageContent Current { get; set; }
  }

  public class EntityContentGroup : ContentGroup
  {
    public Guid EntityId { get; set; }
  }
}
