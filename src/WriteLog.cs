/*
 * Appends timestamped lines to one text file per day, in a folder per caller-given name, creating
 * the folder and file on first use.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace PSOBBLauncher
{
    public class WriteLog
    {
        /// <summary>
        /// Because the method is static, this locks on the type, so calls from several threads
        /// write one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Log(string FilePath, string Message)
        {
            string DatalogPath = "启动器日志\\" + FilePath + "\\";
            // The path is relative to the working directory, so FilePath "Update" gives
            // 启动器日志\Update\ followed by the day's yyyyMMdd.txt.
            string logFilePath = DatalogPath + DateTime.Today.ToString("yyyyMMdd") + ".txt";
            string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + Message;
            // Every exception, such as a locked file or an invalid path, is swallowed, so logging
            // never throws.
            try
            {
                if (!Directory.Exists(DatalogPath))
                {
                    Directory.CreateDirectory(DatalogPath);
                }
                if (!File.Exists(logFilePath))
                {
                    using (FileStream fs = File.Create(logFilePath))
                    {
                        byte[] array = new UTF8Encoding(true).GetBytes(text + "\r\n");
                        fs.Write(array, 0, array.Length);
                    }
                }
                else
                {
                    using (StreamWriter streamWriter = new StreamWriter(logFilePath, true))
                    {
                        streamWriter.WriteLine(text);
                    }
                }
            }
            catch
            {
            }
        }
    }

}
