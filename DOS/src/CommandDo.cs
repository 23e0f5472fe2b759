/*
 * Runs command lines through a hidden cmd.exe session and captures their output, and ends running
 * processes by name. The single-string Cmd wraps its argument in a one-element array and hands it
 * to the array overload. That overload feeds each line to the shell's redirected input, then sends
 * exit so the shell finishes and its output can be read to the end. CloseProcess works on its own:
 * it walks every process on the machine and stops each one whose name matches.
 */
using System;
using System.Diagnostics;

namespace DOS执行
{
   public  static class CommandDo
    {
       /// <summary>
       /// 执行cmd命令
       /// </summary>
       /// <param name="cmd">要执行的命令</param>
       /// <returns></returns>
       public static string Cmd(string cmd)
       {
           // Wrapping the command in a one-element array lets both overloads share the same
           // process setup and exit handling.
           string[] b={cmd};
           return Cmd(b);
       }
       /// <summary>
       /// 执行cmd命令
       /// </summary>
       /// <param name="cmd">要执行的命令行</param>
       public static string Cmd(string[] cmd)
       {
           Process myProcess = new Process();
           myProcess.StartInfo.FileName = "cmd.exe";                                  //设置自动启动目标文件名
           myProcess.StartInfo.UseShellExecute = false;                               //指示不使用系统外壳程序启动进程
           myProcess.StartInfo.RedirectStandardInput = true;                          //设置标准输入
           myProcess.StartInfo.RedirectStandardOutput = true;                          //设置标准输出
           myProcess.StartInfo.RedirectStandardError = true;
           myProcess.StartInfo.CreateNoWindow = true;                                 //无显示窗口                           
           myProcess.Start();
           myProcess.BeginErrorReadLine();                                            //读走错误输出，免得写满后进程卡住
           myProcess.StandardInput.AutoFlush = true;
           for (int i = 0; i < cmd.Length; i++ )
           {
               myProcess.StandardInput.WriteLine(cmd[i]);                  //使用myProcess.StandardInput写入命令
           }
       
           // Without this exit line cmd.exe keeps waiting for more input, so ReadToEnd below would
           // never reach the end of the stream.
           myProcess.StandardInput.WriteLine("exit");
           // The returned text is everything the shell wrote to standard output during the
           // session, so it can hold more than the results of the commands.
           string output = myProcess.StandardOutput.ReadToEnd();                      //读取标准输出流直到结尾
                                                                                                               //需要时注意编码：只要调整好转换的编码就Ok了。“部分乱码”一般是Encoding的转换和原文件不一致
           myProcess.WaitForExit();                                                   //等待进程完成       
           myProcess.Close();
           return output;
       }


       /// <summary>
       /// 通过进程名字进行电脑进程关闭，关闭自己运行的程序。
       /// </summary>
       /// <param name="ProcName">进程的名称</param>
       /// <returns>true：表示关闭成功（但有的没有权限结束是关闭不成功的）；</returns>
       public static bool  CloseProcess(string ProcName) { 
             string str = ""; 
             bool isClosed = false;
             //枚举进程数组
             Process[] proc  = Process.GetProcesses(); 
             foreach (Process P in proc) 
             { 
                // Process.ToString gives the type name followed by the process name in
                // parentheses, e.g. "System.Diagnostics.Process (notepad)"; the text between the
                // first "(" and the first ")" yields "notepad", which is then compared exactly and
                // case-sensitively.
                str = P.ToString(); 
                int start = str.IndexOf("(") + 1; 
                int end = str.IndexOf(")"); 
                str = str.Substring(start, end - start); 
                //判断是否相同的进程名
                if (str == ProcName) 
                { 
                    //关闭进程（没有权限结束的跳过）
                    try
                    {
                        // A request to close the main window is tried first, and the process is
                        // killed only when that request cannot be sent; an exception from either
                        // call skips setting the flag.
                        if (!P.CloseMainWindow()) 
                            P.Kill();
                        isClosed = true;
                    }
                    catch { }
                } 
             } 
             // The result is true once any matching process got a close request or was killed, and
             // false if none matched or every attempt threw.
             return isClosed;
        }
    }
}
