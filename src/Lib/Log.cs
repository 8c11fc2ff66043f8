/*
 * Appends exception details to a text file named after the executing assembly and placed beside
 * it. WriteLine creates the shared instance on first use, picks a stack frame from the exception,
 * and passes the message, file, line, type and method to WriteEntry. WriteEntry formats these into
 * a timestamped block. Each write opens the file in append mode and closes it again, and any I/O
 * error is silently ignored.
 */
using System;
using System.Diagnostics;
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

        /// <summary>
        /// Writes the exception's message, with the source file, line, type and method where it
        /// was thrown (or, when it never was, where it is logged from).
        /// </summary>
        public static void WriteLine(Exception ex)
        {
            // Created on first use, so the log path is worked out once and reused for later
            // entries.
            if (instance == null)
                instance = new Log();

            // The deepest frame with a source file, else the top one, else (never thrown) the caller.
            StackFrame[] frames = new StackTrace(ex, true).GetFrames() ?? new StackFrame[0];
            StackFrame frame = Array.Find(frames, f => f.GetFileName() != null) ?? (frames.Length > 0 ? frames[0] : new StackFrame(1, true));
            MethodBase method = frame.GetMethod();
            // Empty strings stand in when the frame has no method or no declaring type.
            string typeName = method != null && method.DeclaringType != null ? method.DeclaringType.FullName : string.Empty;
            string methodName = method != null ? method.Name : string.Empty;

            // GetFileLineNumber gives 0 when the frame has no debug information, and the file name
            // is then null, which prints as empty.
            instance.WriteEntry(ex.Message, frame.GetFileName(), frame.GetFileLineNumber().ToString(), typeName, methodName);
        }

        private Log()
        {
            // CodeBase is a file URI, and LocalPath turns it into an ordinary file system path.
            string codeBase = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath;
            string directory = Path.GetDirectoryName(codeBase);
            string fileName = Path.GetFileNameWithoutExtension(codeBase);

            // For example, an assembly at app\Foo.dll logs to app\Foo.txt.
            this.logFilePath = string.Format("{0}.txt", Path.Combine(directory, fileName));
        }

        private void WriteEntry(string message, string sourceFile, string lineNumber, string typeName, string methodName)
        {
            // Errors are swallowed so that logging never throws back into the code that is
            // reporting an exception.
            try
            {
                using (StreamWriter sw = new StreamWriter(logFilePath, true))
                {
                    // The block holds the time, the file and line, the type and method, and then
                    // the message; WriteLine adds a further newline, so entries are separated by a
                    // blank line.
                    string format = "[{0}]\r\n[{1}({2})]\r\n<{3}.{4}()>\r\n{5}\r\n";
                    string text = string.Format(format, DateTime.Now.ToString(), sourceFile, lineNumber, typeName, methodName, message);
                    sw.WriteLine(text);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends the message as it is, without the timestamp or location header.
        /// </summary>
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
