using System;
using System.IO;
using System.Reflection;

namespace VelroVel.WRC.Lib
{
    /// <summary>
    /// 로그 파일을 작성합니다.
    /// </summary>
    public class Log
    {
        #region Members

        private string logFilePath;
        private static Log instance = null;

        #endregion Members

        #region Methods

        public static void WriteLine(Exception ex)
        {
        }

        private Log()
        {
            string codeBase = Assembly.GetExecutingAssembly().GetName().CodeBase.Replace("file:///",string.Empty);
            string directory = Path.GetDirectoryName(codeBase);
            string fileName = Path.GetFileNameWithoutExtension(codeBase);

            // The log sits beside the assembly under its name, e.g. C:\App\WRC.txt.
            this.logFilePath = string.Format("{0}.txt", Path.Combine(directory, fileName));
        }

        private void WriteEntry(string message, string sourceFile, string lineNumber, string typeName, string methodName)
        {
            // Any write failure is swallowed, so logging never throws to the caller.
            try
            {
                // The file is opened in append mode for each entry and closed right after.
                using (StreamWriter sw = new StreamWriter(logFilePath, true))
                {
                    // Each entry spans four lines: time, file(line), <type.method()>, then the
                    // message.
                    string format = "[{0}]\r\n[{1}({2})]\r\n<{3}.{4}()>\r\n{5}\r\n";
                    string text = string.Format(format, DateTime.Now.ToString(), sourceFile, lineNumber, typeName, methodName, message);
                    sw.WriteLine(text);
                }
            }
            catch
            {
            }
        }

        private void WriteRaw(string message)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(logFilePath, true))
                {
                    sw.WriteLine(message);
                }
            }
            catch
            {
            }
        }

        #endregion Methods
    }
}
