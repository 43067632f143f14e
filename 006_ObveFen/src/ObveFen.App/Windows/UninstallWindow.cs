/*
 * Runs the uninstall as a wizard with three pages: a confirmation page offering to remove kept
 * data too, a progress page that streams the uninstaller's log, and a result page. _page records
 * the shown page. _busy blocks closing and button actions while the uninstaller process runs. The
 * process exit code becomes ExitCode and, through Outcome, chooses between the result page and a
 * retry prompt.
 */
namespace ObveFen.App.Windows;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObveFen.App.Platform;
using ObveFen.Logic;

public sealed class UninstallWindow:WizardWindow {
  readonly string _installDir;
  readonly string _log;
  readonly ProductInfo _product=BuildInfo.Product;
  readonly CheckBox _purge;
  int _page;bool _busy;

  /// <summary>
  /// Stays at 1 on cancel or when the process cannot start. Otherwise it holds the uninstaller's
  /// exit code.
  /// </summary>
  public int ExitCode{get;private set;}=1;

  static string KeptThings=>BuildInfo.Product.Id=="Standalone"
    ?"settings, history and logs":"settings, license and logs";

  public UninstallWindow(SetupArguments args,string installDir):base(TitleBar.Uninstall(BuildInfo.Product),"Confirm","Uninstall","Finish"){
    _installDir=installDir;_log=args.Log??BuildInfo.DefaultLog;
    _purge=new CheckBox{Content="Also remove my "+KeptThings,IsChecked=args.Purge,Margin=new Thickness(0,18,0,0)};
    NextButton.Click+=(_,_)=>OnNext();
    // Cancel acts only on the confirmation page. It sets _page to 3, which lies outside the pages
    // shown.
    CancelButton.Click+=(_,_)=>{if(_busy||_page!=0)return;ExitCode=1;_page=3;Close();};
    // The window cannot be closed by any means while the uninstaller runs.
    Closing+=(_,e)=>{if(_busy)e.Cancel=true;};
    Confirm();
  }

  void Confirm(){
    _page=0;
    var panel=new StackPanel();
    panel.Children.Add(Theme.Heading("Uninstall "+_product.Name));
    panel.Children.Add(Theme.Paragraphs($"{BuildInfo.DisplayName} will be uninstalled from the following folder. Click Uninstall to start the uninstallation."));
    panel.Children.Add(new TextBox{Text=_installDir,IsReadOnly=true,BorderThickness=new Thickness(0),
      Background=System.Windows.Media.Brushes.Transparent,FontFamily=Theme.MonoFont,FontSize=12,Padding=new Thickness(0),Margin=new Thickness(0,6,0,0),
      TextWrapping=TextWrapping.Wrap});
    panel.Children.Add(_purge);
    var note=Theme.Hint(_product.PurgeDetails+" Unticked, they are kept for a later install.");
    note.Margin=new Thickness(24,2,0,0);
    panel.Children.Add(note);
    ShowPage(0,"Uninstall "+_product.Name,"Remove "+BuildInfo.DisplayName+" from your computer.",panel);
    SetButtons(null,"_Uninstall","Cancel",enabled:true);
    SetStatus("");
  }

  void OnNext(){
    if(_busy)return;
    // On the result page Next acts as Close. On the confirmation page it starts the run.
    if(_page==2){Close();return;}
    Run();
  }

  void Run(){
    _page=1;
    var purge=_purge.IsChecked==true;
    var bar=new ProgressBar{IsIndeterminate=true,Margin=new Thickness(0,6,0,0)};
    var current=new TextBlock{Text="Starting",TextTrimming=TextTrimming.CharacterEllipsis,Margin=new Thickness(0,10,0,0)};
    var details=WizardWindow.DetailsList();
    var page=new DockPanel();
    var header=new StackPanel{};
    header.Children.Add(bar);header.Children.Add(current);
    DockPanel.SetDock(header,Dock.Top);
    page.Children.Add(header);page.Children.Add(details);
    ShowPage(1,"Uninstalling","Please wait while "+BuildInfo.DisplayName+" is being uninstalled.",page);
    SetButtons(null,"_Uninstall","Cancel",enabled:false);
    CancelButton.IsEnabled=false;
    SetStatus("Log: "+_log);
    _busy=true;
    LogTail tail;Process process;
    try{
      var length=0L;
      // The log's current length is handed to LogTail as its starting point. It is 0 when the file
      // is missing or cannot be read.
      try{length=File.Exists(_log)?new FileInfo(_log).Length:0L;}catch(IOException){}
      // Read-write and delete sharing let the running uninstaller keep writing to the log or
      // remove it. While the file is absent, the factory returns null.
      tail=new LogTail(()=>File.Exists(_log)
        ?new FileStream(_log,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete):null,System.Text.Encoding.Default,length);
      process=Uninstaller.Start(_installDir,EngineCommand.Uninstall(purge,_log,_installDir));
    }
    catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException){
      _busy=false;
      Result(Outcome.ForUninstall(_product,code:2),purge,"Setup could not start the uninstaller: "+ex.Message);
      return;
    }
    void Show(System.Collections.Generic.IEnumerable<string> lines){
      foreach(var line in lines){details.Items.Add(line);current.Text=line;}
      if(details.Items.Count>0)details.ScrollIntoView(details.Items[details.Items.Count-1]);
    }
    // Polls the log every 200 ms on this window's dispatcher, at background priority. New lines
    // are appended and the list scrolls to the last one.
    var timer=new DispatcherTimer(TimeSpan.FromMilliseconds(200),DispatcherPriority.Background,(_,_)=>Show(tail.Poll()),Dispatcher);
    timer.Start();
    // Exited is raised off the UI thread, so its handling is posted to the dispatcher. The timer
    // stops and the tail is flushed before the exit code is read, so the final log lines still
    // appear.
    process.Exited+=(_,_)=>Dispatcher.BeginInvoke(new Action(()=>{
      timer.Stop();Show(tail.Flush());
      var code=process.ExitCode;process.Dispose();
      _busy=false;ExitCode=code;
      var outcome=Outcome.ForUninstall(_product,code);
      // A retry runs again with the checkbox's current value and a new tail that starts at the
      // log's new length.
      if(outcome.CanRetry&&Dialog.Show(this,Title,SetupPopups.HostsRunning(outcome))=="Retry"){Run();return;}
      Result(outcome,purge);
    }));
    // Events are switched on only after the Exited handler is attached.
    process.EnableRaisingEvents=true;
  }

  /// <summary>
  /// extra is passed only when the process could not be started.
  /// </summary>
  void Result(Outcome outcome,bool purge,string? extra=null){
    _page=2;
    var panel=new StackPanel();
    if(outcome.Success){
      panel.Children.Add(Theme.Heading(outcome.Heading));
      panel.Children.Add(Theme.Paragraphs(outcome.Message));
      panel.Children.Add(Theme.Hint(purge?"Your "+KeptThings+" were removed as well.":"Your "+KeptThings+" were kept, so a later install picks them up."));
      ShowPage(2,"Uninstall complete",BuildInfo.DisplayName+" was removed.",panel);
    }else{
      panel.Children.Add(Theme.Heading(outcome.Heading,Theme.Bad));
      panel.Children.Add(Theme.Paragraphs(outcome.Message));
      if(extra!=null)panel.Children.Add(Theme.Hint(extra));
      panel.Children.Add(Theme.Hint("Exit code "+outcome.ExitCode+". The log has the details: "+_log));
      // The failure page passes true to ShowPage and also lists the exit code and the log path.
      ShowPage(2,"Uninstall did not finish",BuildInfo.DisplayName+" is still installed.",panel,true);
    }
    SetButtons(null,"_Close");
    SetStatus("");
  }
}
