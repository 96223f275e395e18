/*
 * Hosts one IronPython engine and one scope that every Run call shares, so names defined by one
 * script stay visible to the next. The constructor adds the Modules folder to the import search
 * paths by plain concatenation, so the given path must end with a separator. Variables go either
 * into the scope or into the engine's builtin module. Printed output is decoded as UTF-8 and cut
 * into lines by OutputStream before it reaches the callback.
 */
using System;
using System.IO;
using System.Text;

using IronPython.Hosting;
using Microsoft.Scripting.Hosting;

namespace Telrerex.Engine.Server
{
    /// <summary>
    /// Runs the server's Python 3 scripts (Modules/*.py and each map's script) with IronPython, all in one scope.
    /// </summary>
    public class Scripter
    {
        /// <summary>
        /// Only Run writes this, and only on failure; it is never cleared, so after a later success
        /// it still holds the older error.
        /// </summary>
        public Exception lastException;

        private ScriptEngine engine;
        private ScriptScope scope;

        public Scripter(string path)
        {
            engine = Python.CreateEngine();
            scope = engine.CreateScope();

            var paths = engine.GetSearchPaths();
            paths.Add(path + "Modules");
            engine.SetSearchPaths(paths);
        }

        /// <summary>
        /// Sends each line the scripts print to the given function.
        /// </summary>
        public void SetOutput(Action<string> output)
        {
            // Each call installs a new OutputStream, so text the previous one still buffers
            // without a newline is never passed on.
            engine.Runtime.IO.SetOutput(new OutputStream(output), Encoding.UTF8);
        }

        /// <summary>
        /// Runs the code (or, when file is true, the file it names); on error keeps it in lastException and returns false.
        /// </summary>
        public bool Run(string code, bool file)
        {
            try
            {
                // With file true, code is a path and the engine runs that file; otherwise code is
                // the Python source itself; both run in the shared scope.
                if (file)
                    engine.ExecuteFile(code, scope);
                else
                    engine.Execute(code, scope);

                return true;
            }
            catch (Exception ex)
            {
                // Every exception, Python errors included, stops here instead of reaching the
                // caller.
                lastException = ex;
                return false;
            }
        }

        /// <summary>
        /// Global variables live in the builtins, so modules imported by the scripts see them too.
        /// </summary>
        public void AddVariable(string name, object value, bool global)
        {
            (global ? engine.GetBuiltinModule() : scope).SetVariable(name, value);
        }

        public bool ContainsVariable(string name, bool global)
        {
            // A global lookup checks only the builtins and a local one only the scope; a name in
            // the other place gives false.
            return (global ? engine.GetBuiltinModule() : scope).ContainsVariable(name);
        }

        public void RemoveVariable(string name)
        {
            // The name is removed from both places, so the caller need not know where it was
            // added; ScriptScope.RemoveVariable returns false for an absent name.
            engine.GetBuiltinModule().RemoveVariable(name);
            scope.RemoveVariable(name);
        }

        private class OutputStream : Stream
        {
            private Action<string> output;
            /// <summary>
            /// The decoder keeps state between Write calls, so a UTF-8 character whose bytes arrive
            /// in two writes is still decoded whole.
            /// </summary>
            private Decoder decoder = Encoding.UTF8.GetDecoder();
            private StringBuilder line = new StringBuilder();

            public OutputStream(Action<string> output)
            {
                this.output = output;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                char[] chars = new char[decoder.GetCharCount(buffer, offset, count)];
                decoder.GetChars(buffer, offset, count, chars, 0);

                foreach (char c in chars)
                {
                    // A line reaches the callback only at a newline, with a trailing '\r' cut off,
                    // so "hi\r\n" gives "hi"; text after the last newline waits for later writes.
                    if (c == '\n')
                    {
                        output(line.ToString().TrimEnd('\r'));
                        line.Clear();
                    }
                    else
                        line.Append(c);
                }
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            /// <summary>
            /// The stream only takes writes: length and position stay 0, setting the position is
            /// ignored, and reading, seeking and resizing throw.
            /// </summary>
            public override long Length { get { return 0; } }
            public override long Position { get { return 0; } set { } }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
