/*
 * Queries free space on a drive and moves or deletes files by building cmd commands that the DosDB
 * methods run. The capacity query scans chkdsk output for a line with the free-space marker and
 * turns its leading number into a value. The move and delete helpers first check their paths with
 * a shared invalid-character test, then hand a quoted command line to a hidden cmd.exe.
 */
using System;
using System.IO;

namespace DOS执行
{
   /// <summary>
   /// U盘操作
   /// </summary>
   public  class MyU盘
   {
       //注意程序权限问题

     /// <summary>
       /// 执行DOS命令 返回U盘剩余容量
     /// </summary>
     /// <param name="盘符">如！F:</param>
       /// <returns></returns>
       public static decimal 得到U盘容量(string 盘符)
       {
           string  str = "";
           // chkdsk is run with the drive as its argument, and only the first line containing 可用
           // is kept.
           foreach (string item in DosDB.执行Dos命令("chkdsk",盘符))
	        {
                if (item.Contains("可用"))
                { 
                    str = item;
                    break;
                }
	        }
           if (str != "")
           {
               
               string[] st = str.Split('K');
               
               // The text before the first 'K' is parsed in the current culture and divided by
               // 1024; for example, a line starting with "2048 K" gives 2.
               return Convert.ToDecimal(st[0]) / 1024;

           }
           else {
               // 1 is returned when no matching line was found.
               return 1;
               
           }
       }

       /// <summary>
       /// 注意要加载 DosDB 类文件
       /// 使用DOS 命令 进行剪切
       /// </summary>
       /// <param name="旧地址">C:\升级说明.ini 是绝对地址</param>
       /// <param name="新地址">U:升级说明.ini  是绝对地址</param>
       /// <returns></returns>
       public static bool 剪切文件(string 旧地址, string 新地址)
       {
          
           if (File.Exists (旧地址) && 路径字符有效(旧地址) && 路径字符有效(新地址))
           {
               // Each path is wrapped in double quotes so that spaces inside a path stay part of
               // that argument.
               string cmd = "\"" + 旧地址 + "\"      \"" + 新地址 + "\"";

               // The result only shows that cmd.exe ran and exited, not that the move succeeded.
               return DosDB.执行不返回("move  " + cmd);

           }
           else {
               return false;
           }
       }


       /// <summary>
       /// 使用DOS命令 删除文件
       /// </summary>
       /// <param name="文件地址"></param>
       public static void 删除文件(string 文件地址)
       {
           if (!路径字符有效(文件地址))
           {
               return;
           }

           // The outcome is discarded, so the caller gets no signal whether the deletion happened.
           DosDB.执行不返回("del   \"" + 文件地址 + "\"");

       }

       private static bool 路径字符有效(string 路径)
       {
           // A null path counts as valid; any other path must contain none of the characters that
           // Path.GetInvalidPathChars lists.
           return 路径 == null || 路径.IndexOfAny(Path.GetInvalidPathChars()) < 0;
       }
   }
}
