using System;
using System.Diagnostics;
using System.IO;

namespace RoundsP2P.Core
{
    /// <summary>
    /// The hosted room server, started as "exe masterPort gamePort advertisedAddress parentPid" in
    /// a fresh work directory. It prints "LISTENING ..." once both UDP ports are bound, ends on a
    /// "quit" line on stdin, and ends by itself when the parent process is gone, so a killed game
    /// leaves no server behind.
    /// </summary>
    public sealed class LuxonServerProcess : IDisposable
    {
        private readonly Process _process;
        private readonly string _workDirectory;
        private volatile bool _listening;

        public LuxonServerProcess(string exePath,string workDirectory,PrototypeOptions options,Action<string> log)
        {
            if(options==null) throw new ArgumentNullException(nameof(options));
            if(!File.Exists(exePath)) throw new FileNotFoundException("The hosted server is missing: "+exePath,exePath);
            // A leftover directory of an earlier session is not reused.
            if(Directory.Exists(workDirectory)) Directory.Delete(workDirectory,true);
            Directory.CreateDirectory(workDirectory);
            _workDirectory=workDirectory;
            var start=new ProcessStartInfo(exePath){WorkingDirectory=workDirectory,UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
            foreach(object arg in new object[]{options.MasterPort,options.GamePort,options.AdvertisedAddress,Environment.ProcessId}) start.ArgumentList.Add(Convert.ToString(arg,System.Globalization.CultureInfo.InvariantCulture));
            try{_process=Process.Start(start);}
            catch(Exception){Directory.Delete(workDirectory,true);throw;}
            // Output arrives on pool threads; the log callback must accept that.
            _process.OutputDataReceived+=(_,e)=>{if(e.Data==null) return;if(e.Data.StartsWith("LISTENING ",StringComparison.Ordinal)) _listening=true;log?.Invoke(e.Data);};
            _process.ErrorDataReceived+=(_,e)=>{if(e.Data!=null) log?.Invoke(e.Data);};
            _process.BeginOutputReadLine();_process.BeginErrorReadLine();
        }

        public int ProcessId=>_process.Id;
        public bool HasExited=>_process.HasExited;
        /// <summary>True once the server reported both UDP ports bound, while it still runs.</summary>
        public bool IsListening=>_listening && !_process.HasExited;

        /// <summary>Asks the server to quit (it tells its clients), kills it after a second, removes the work directory.</summary>
        public void Dispose()
        {
            try
            {
                if(!_process.HasExited){ try{_process.StandardInput.WriteLine("quit");_process.StandardInput.Flush();}catch(IOException){} }
                if(!_process.WaitForExit(1000)) _process.Kill(true);
                _process.WaitForExit();
            }
            catch(InvalidOperationException){}
            finally
            {
                _process.Dispose();
                try{ if(Directory.Exists(_workDirectory)) Directory.Delete(_workDirectory,true);}catch(IOException){}catch(UnauthorizedAccessException){}
            }
        }
    }
}
