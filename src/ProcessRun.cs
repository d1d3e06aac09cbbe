using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Lannovio.Windows {
	/// <summary>
	/// Runs one of the engine's programs to its end and returns what it printed. A failure throws,
	/// because the callers undo or skip their work on an exception.
	/// </summary>
	public static class ProcessRun {
		public static async Task<string> Run(string file,string arguments,string input,int timeout) {
			using(var process=new Process{StartInfo=new ProcessStartInfo(file,arguments){CreateNoWindow=true,UseShellExecute=false,RedirectStandardInput=input!=null,RedirectStandardOutput=true}}) {
				process.Start();
				// The output is read while the program runs, so a full pipe cannot stall it.
				var output=process.StandardOutput.ReadToEndAsync();
				if(input!=null){process.StandardInput.Write(input);process.StandardInput.Close();}
				if(!await Task.Run(()=>process.WaitForExit(timeout))) {
					// The program may exit between the wait and the kill, which Kill reports as
					// InvalidOperationException.
					try{process.Kill();}catch(InvalidOperationException){}
					throw new InvalidOperationException("Engine command timed out");
				}
				var text=await output;
				if(process.ExitCode!=0)throw new InvalidOperationException("Engine command failed");
				return text;
			}
		}
	}
}
