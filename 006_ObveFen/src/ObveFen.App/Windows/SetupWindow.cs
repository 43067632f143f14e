/*
 * Runs the setup wizard through page indexes 0 to 3 in _page: welcome, license, an optional
 * versions page, and the finish page. OnNext moves forward; on the last input page it gathers the
 * ticked components into InstallChoices and calls Run. Run extracts the engine, starts it, and
 * reads its log file every 200 ms into a progress bar and a details list. When the process exits,
 * Outcome turns its code into the finish page and may offer a retry. ExitCode starts at 1, becomes
 * 2 if the engine cannot start, and otherwise takes the engine's code.
 */
namespace ObveFen.App.Windows;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObveFen.App.Platform;
using ObveFen.Logic;

/// <summary>The install wizard: Welcome, License, Install (the versions to install, then the engine at work) and Finish.</summary>
public sealed class SetupWindow:WizardWindow {
  readonly SetupArguments _args;
  readonly DetectionResult _detection;
  readonly string _log;
  readonly ProductInfo _product=BuildInfo.Product;
  readonly CheckBox _accept;
  readonly List<(ComponentInfo component,CheckBox box)> _components=new();
  readonly UIElement _welcome,_license;
  /// <summary>
  /// Null when the product has no components page; page 2 is shown with it only when that page
  /// exists.
  /// </summary>
  readonly UIElement? _versions;
  /// <summary>
  /// _busy is true while the engine runs, and Back, Next and closing all check it.
  /// </summary>
  int _page;bool _busy;

  public int ExitCode{get;private set;}=1;

  public SetupWindow(SetupArguments args,DetectionResult detection):base(TitleBar.Setup(BuildInfo.Product,BuildInfo.Version,BuildInfo.Unkeyed),"Welcome","License","Install","Finish"){
    _args=args;_detection=detection;_log=args.Log??BuildInfo.DefaultLog;
    var welcome=new StackPanel();
    welcome.Children.Add(Theme.Heading("Welcome to "+_product.Name+" Setup"));
    welcome.Children.Add(Theme.Paragraphs(_product.Welcome(BuildInfo.Unkeyed)));
    _welcome=WithSidePanel(welcome);
    _accept=new CheckBox{Content=_product.LicenseCheckbox,Margin=new Thickness(0,14,0,0)};
    // Next follows the license checkbox.
    _accept.Click+=(_,_)=>NextButton.IsEnabled=_accept.IsChecked==true;
    var license=new StackPanel();
    license.Children.Add(Theme.Paragraphs(_product.LicenseTop));
    license.Children.Add(_accept);
    license.Children.Add(Theme.Hint(_product.LicenseBottom(BuildInfo.Version,BuildInfo.Unkeyed)));
    _license=license;
    if(_product.HasComponentsPage)_versions=Versions();
    NextButton.Click+=(_,_)=>OnNext();
    // Back works only from the license and versions pages, and not during a run.
    BackButton.Click+=(_,_)=>{if(!_busy&&_page is 1 or 2)Show(_page-1);};
    CancelButton.Click+=(_,_)=>Close();
    // Leaving before the engine ran asks first; while it runs the window stays.
    Closing+=(_,e)=>{
      if(_busy){e.Cancel=true;return;}
      // Before the finish page, closing asks first, and any answer but quit keeps the window open.
      // From the finish page it closes at once.
      if(_page<3&&Dialog.Show(this,Title,SetupPopups.Quit(_product))!=SetupPopups.QuitAnswer)e.Cancel=true;
    };
    Show(0);
  }

  /// <summary>The versions card: what is ticked in one line, and the checkboxes behind Choose versions. /REVIT= and /AUTOCAD= tick as given, otherwise what was found.</summary>
  UIElement Versions(){
    var summary=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,0)};
    var list=new StackPanel{Visibility=Visibility.Collapsed,Margin=new Thickness(0,8,0,0)};
    if(_product.HasRevit)list.Children.Add(Theme.Hint(_product.RevitGroupDescription));
    foreach(var c in _product.Components(BuildInfo.RevitYears,_product.HasAutoCad)){
      var found=c.IsAutoCad?_detection.AutoCad:_detection.RevitYears.Contains(c.RevitYear);
      var given=c.IsAutoCad?_args.AutoCad:_args.Revit;
      var box=new CheckBox{Content=c.Label,ToolTip=c.Description,VerticalAlignment=VerticalAlignment.Center,
        IsChecked=given is null?found:c.IsAutoCad?given=="1":given.Split(',').Contains(c.RevitYear.ToString(CultureInfo.InvariantCulture))};
      box.Click+=(_,_)=>summary.Text=_product.VersionsSummary(Ticked());
      _components.Add((c,box));
      var row=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,6,0,0)};
      row.Children.Add(box);
      if(found)row.Children.Add(Theme.Chip("Found",Theme.Good));
      list.Children.Add(row);
    }
    summary.Text=_product.VersionsSummary(Ticked());
    var choose=Theme.SmallButton(ProductInfo.ChooseVersionsLabel);
    choose.Click+=(_,_)=>list.Visibility=list.Visibility==Visibility.Visible?Visibility.Collapsed:Visibility.Visible;
    var card=new StackPanel();
    card.Children.Add(new TextBlock{Text=ProductInfo.VersionsHeading,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});
    card.Children.Add(summary);card.Children.Add(choose);card.Children.Add(list);
    var panel=new StackPanel();
    panel.Children.Add(Theme.Card(card));
    if(_product.CloseHostsLine.Length>0)panel.Children.Add(Theme.Paragraphs(_product.CloseHostsLine));
    if(_product.TrademarkNotice.Length>0)panel.Children.Add(Theme.Hint(_product.TrademarkNotice));
    return WithSidePanel(panel);
  }

  IEnumerable<ComponentInfo> Ticked()=>_components.Where(x=>x.box.IsChecked==true).Select(x=>x.component);

  void Show(int page){
    _page=page;
    var title=_product.InstallTitle(BuildInfo.Version,BuildInfo.Unkeyed);
    var subtitle=_product.InstallSubtitle(BuildInfo.Tagline);
    if(page==0){
      ShowPage(0,title,subtitle,_welcome);
      SetButtons(null,"_Next","Cancel");
    }else if(page==1){
      ShowPage(1,"License Agreement",subtitle,_license);
      // Next stays off until the license is accepted, and it reads Install when no versions page
      // follows.
      SetButtons("_Back",_product.HasComponentsPage?"_Next":"_Install","Cancel",enabled:_accept.IsChecked==true);
    }else{
      ShowPage(2,title,subtitle,_versions!);
      SetButtons("_Back","_Install","Cancel");
    }
    SetStatus("");
  }

  void OnNext(){
    if(_busy)return;
    if(_page==3){Close();return;}
    // Welcome always advances. License advances only when a versions page exists; otherwise this
    // is the moment to install.
    if(_page==0||(_page==1&&_product.HasComponentsPage)){Show(_page+1);return;}
    var choices=new InstallChoices{AllUsers=_args.AllUsers,License=_args.License,LogFile=_log};
    foreach(var c in Ticked()){if(c.IsAutoCad)choices.AutoCad=true;else choices.RevitYears.Add(c.RevitYear);}
    // Without a components page, the choices can be empty and the install still runs.
    if(_product.HasComponentsPage&&choices.Count==0){Dialog.Show(this,Title,SetupPopups.NothingTicked(_product));return;}
    Run(choices);
  }

  void Run(InstallChoices choices){
    // The running install stays on page 2, so Back and the close prompt treat it as the install
    // page.
    _page=2;
    var progress=new ProgressEstimate(choices.Count);
    var bar=new ProgressBar{Minimum=0,Maximum=1,Value=progress.Fraction,Height=8,Margin=new Thickness(0,6,0,0)};
    var current=new TextBlock{Text="Starting",TextTrimming=TextTrimming.CharacterEllipsis,Margin=new Thickness(0,10,0,0)};
    var details=WizardWindow.DetailsList();
    // Detection's log lines come first in the details list.
    foreach(var line in _detection.Log)details.Items.Add(line);
    var page=new DockPanel();
    var header=new StackPanel();
    header.Children.Add(bar);header.Children.Add(current);
    DockPanel.SetDock(header,Dock.Top);
    page.Children.Add(header);page.Children.Add(details);
    ShowPage(2,"Installing","Please wait while "+BuildInfo.DisplayName+" is being installed.",page);
    SetButtons(null,"_Install","Cancel",enabled:false);
    // Cancel is disabled, and the Closing handler also refuses while _busy is set.
    CancelButton.IsEnabled=false;
    SetStatus("Log: "+_log);
    _busy=true;
    LogTail tail;Engine? engine=null;Process process;
    try{
      var length=0L;
      // The log's length before the engine starts is passed to LogTail, using 0 when the file is
      // missing or cannot be read.
      try{length=File.Exists(_log)?new FileInfo(_log).Length:0L;}catch(IOException){}
      // FileShare.ReadWrite and Delete let the engine keep writing, or remove the log, while setup
      // reads it.
      tail=new LogTail(()=>File.Exists(_log)
        ?new FileStream(_log,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete):null,System.Text.Encoding.Default,length);
      engine=Engine.Extract();
      process=engine.Start(EngineCommand.Install(_product,choices,_product.HasAutoCad));
    }
    catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException){
      engine?.Dispose();ExitCode=2;
      _busy=false;
      Result(Outcome.ForInstall(_product,2,BuildInfo.ProgramFiles64),"Setup could not start its installer: "+ex.Message);
      return;
    }
    // Each line updates the list, the current line and the estimate; then the bar is set once and
    // the list scrolls to its last line.
    void Append(IEnumerable<string> lines){
      foreach(var line in lines){details.Items.Add(line);current.Text=line;progress.See(line);}
      bar.Value=progress.Fraction;
      if(details.Items.Count>0)details.ScrollIntoView(details.Items[details.Items.Count-1]);
    }
    // The timer runs on this window's dispatcher, so Append can update the controls directly.
    var timer=new DispatcherTimer(TimeSpan.FromMilliseconds(200),DispatcherPriority.Background,(_,_)=>Append(tail.Poll()),Dispatcher);
    timer.Start();
    // Exited is handled on the window's dispatcher; the timer is stopped before the last lines are
    // flushed, so none are read twice.
    process.Exited+=(_,_)=>Dispatcher.BeginInvoke(new Action(()=>{
      timer.Stop();Append(tail.Flush());
      var code=process.ExitCode;process.Dispose();engine.Dispose();
      // Only success forces the bar to full; a failure leaves it where the estimate stopped.
      if(code==0){progress.Complete();bar.Value=progress.Fraction;}
      _busy=false;ExitCode=code;
      var outcome=Outcome.ForInstall(_product,code,BuildInfo.ProgramFiles64);
      // A retry starts Run again with the same choices and builds a fresh progress page.
      if(outcome.CanRetry&&Dialog.Show(this,Title,SetupPopups.HostsRunning(outcome))==SetupPopups.RetryAnswer){Run(choices);return;}
      Result(outcome);
    }));
    // Without EnableRaisingEvents the Exited handler above would never run.
    process.EnableRaisingEvents=true;
  }

  void Result(Outcome outcome,string? extra=null){
    _page=3;
    var panel=new StackPanel();
    if(outcome.Success){
      panel.Children.Add(Theme.Heading(outcome.Heading));
      panel.Children.Add(Theme.Paragraphs(outcome.Message));
      ShowPage(3,_product.FinishTitle,BuildInfo.DisplayName+" was installed.",WithSidePanel(panel));
    }else{
      panel.Children.Add(Theme.Heading(outcome.Heading,Theme.Bad));
      panel.Children.Add(Theme.Paragraphs(outcome.Message));
      if(extra!=null)panel.Children.Add(Theme.Hint(extra));
      // A failure shows the exit code and the log path.
      panel.Children.Add(Theme.Hint("Exit code "+outcome.ExitCode+". The log has the details: "+_log));
      ShowPage(3,"Setup did not finish",BuildInfo.DisplayName+" was not installed.",panel,true);
    }
    SetButtons(null,"_Finish");
    SetStatus("");
  }
}
