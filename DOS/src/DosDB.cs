/*
 * Starts external processes and either collects their standard output line by line or waits for a
 * cmd.exe run to finish without reading anything. The first method launches the given program
 * directly with an argument string. The second passes a command line to cmd.exe, followed by EXIT,
 * and reports only whether that sequence ran without an exception. Both methods are static and
 * share no state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DOS执行
{
   public  class DosDB
   {
       /// <summary>
       /// 执行DOS命令 并返回执行结果 
       /// </summary>
       /// <param name="命令">命令位置 System.Diagnostics.ProcessStartInfo(命令，参数);</param>
       /// <param name="参数">命令参数 </param>
       /// <returns>执行结果</returns>
       public static List<String> 执行Dos命令(string 命令,string 参数) {

                // The program is started directly, not through cmd.exe, so shell built-ins are not
                // available here; 参数 is passed as a single argument string.
                ProcessStartInfo processStartInfo = new ProcessStartInfo(命令);
                processStartInfo.Arguments = 参数;
                processStartInfo.CreateNoWindow = true;
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardInput = true;
                processStartInfo.UseShellExecute = false;

                Process process = Process.Start(processStartInfo);
                StreamReader srOut = process.StandardOutput;

                string strContent;
                List<String> returnStr = new List<String>();

                // Output is drained before WaitForExit, so the child can finish writing and the
                // loop ends when the stream closes; each line becomes one list entry, and the list
                // stays empty if nothing was written.
                while (!srOut.EndOfStream)
                {
                   strContent = srOut.ReadLine ();
                   returnStr.Add(strContent);
                   

                }


                process.WaitForExit();
                process.Close();
                srOut.Close();
                return returnStr;
       
       
       }
       /// <summary>
       /// 执行Dos命令，  开启一个进程执行Dos命令 
       /// </summary>
       /// <param name="DOS命令"></param>
       /// <returns>执行状态</returns>
       public static bool 执行不返回(string DOS命令)
       {

            try 
	        {	        
		        Process myprocess = new Process();
                myprocess.StartInfo.FileName = "cmd.exe";
                myprocess.StartInfo.UseShellExecute = false;
                myprocess.StartInfo.RedirectStandardInput = true;
                myprocess.StartInfo.RedirectStandardOutput = true;
                myprocess.StartInfo.RedirectStandardError = true;
                myprocess.StartInfo.CreateNoWindow = true;            
                myprocess.Start();

                myprocess.StandardInput.WriteLine(DOS命令);
                // EXIT makes cmd.exe end after running the command, which lets the HasExited loop
                // below finish.
                myprocess.StandardInput.WriteLine("EXIT");
                // The loop spins until the shell ends, and true is returned whatever the command
                // itself did, so true only means the process ran to its end.
                while (!myprocess.HasExited)
                { }
                myprocess.Close();
                return true;
	        }
	        catch
	        {
		        // Any exception, such as cmd.exe failing to start, is reported as false.
		        return false; 
	        }

         
       
       
       }

     

   }
}
