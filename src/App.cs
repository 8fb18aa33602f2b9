/*
 * Lets only one instance run per session. The first instance registers the unboxed URL scheme,
 * shows the main window and reads messages from a named pipe in the background. Later launches
 * send their link, or "show", through that pipe and then exit.
 */
using System.Windows;
using Microsoft.Win32;
using System.IO;
using System.IO.Pipes;

namespace EvmeDor;

public partial class App : Application
{
    static readonly string PipeName="EvmeDor.Single."+System.Diagnostics.Process.GetCurrentProcess().SessionId;
    System.Threading.Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        // first is true only when this process created the mutex. Keeping it in a field holds
        // ownership for as long as the app runs.
        _single=new System.Threading.Mutex(true,@"Local\EvmeDor",out bool first);
        var link=e.Args.FirstOrDefault(a=>a.StartsWith("unboxed://",StringComparison.OrdinalIgnoreCase));
        if(!first)
        {
            try
            {
                using var c=new NamedPipeClientStream(".",PipeName,PipeDirection.Out);
                // Waits up to 1500 ms for the server; any failure is ignored and this launch still
                // exits.
                c.Connect(1500);
                using var w=new StreamWriter(c);
                w.Write(link??"show");
            }catch{}
            Shutdown();return;
        }
        RegisterProtocol();
        base.OnStartup(e);
        var win=new MainWindow();
        EvmeDor.MainWindow.RefreshStartWithWindows();
        // Starts hidden in the tray only when both --background is passed and a token is stored.
        if(e.Args.Contains("--background")&&Services.Storage.Token!=null)
        {
            win.StartInTray=true;
            win.ShowActivated=false;
            win.WindowState=WindowState.Minimized;
        }
        win.Show();
        if(link!=null) win.HandleLink(link);
        _=Task.Run(()=>Listen(win));
    }

    async Task Listen(MainWindow win)
    {
        while(true)
        {
            try
            {
                // Each pass creates a new server stream, because every connection is read to its
                // end and then disposed.
                await using var s=new NamedPipeServerStream(PipeName,PipeDirection.In);
                await s.WaitForConnectionAsync();
                string msg=await new StreamReader(s).ReadToEndAsync();
                // Runs on the UI thread. Any message restores the window, but only unboxed links
                // are handled.
                Dispatcher.Invoke(()=>{win.ShowFromTray();if(msg.StartsWith("unboxed://",StringComparison.OrdinalIgnoreCase)) win.HandleLink(msg);});
            }
            catch{await Task.Delay(500);}
        }
    }

    static void RegisterProtocol()
    {
        try
        {
            using var key=Registry.CurrentUser.CreateSubKey(@"Software\Classes\unboxed");
            key!.SetValue("","URL:EvmeDor");key.SetValue("URL Protocol","");
            using var cmd=key.CreateSubKey(@"shell\open\command");
            // "%1" passes the clicked URL as an argument, which OnStartup then picks up.
            cmd!.SetValue("","\""+Environment.ProcessPath+"\" \"%1\"");
        }catch{}
    }
}
