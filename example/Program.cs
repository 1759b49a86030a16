// Stands in for the native host, which calls CInvoke through ExecuteInDefaultAppDomain.
// Each line of standard input is an entry point's name, one space, and its argument.
using System;
using System.Diagnostics;
using System.Reflection;

namespace SSWorkBench.Example
{
    public static class Program
    {
        public static void Main()
        {
            // show the Debug.WriteLine values as the host's debug view would
            Trace.Listeners.Add(new ConsoleTraceListener());
            string line;
            // ReadLine returns null at end of input, which ends the loop.
            while ((line = Console.ReadLine()) != null)
            {
                // Only the first space splits, so the argument may hold spaces; a line without one
                // passes an empty argument.
                int i = line.IndexOf(' ');
                string name = i == -1 ? line : line.Substring(0, i);
                string argument = i == -1 ? "" : line.Substring(i + 1);
                // the hosting call wants public static int Name(string argument)
                MethodInfo method = typeof(CInvoke).GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                // The int check keeps the unboxing cast below from throwing.
                if (method == null || method.ReturnType != typeof(int))
                {
                    Console.WriteLine(name + ": no such entry point");
                    continue;
                }
                try
                {
                    int code = (int)method.Invoke(null, new object[] { argument });
                    Console.WriteLine(code + " " + (TResult)code);
                }
                catch (TargetInvocationException e)
                {
                    // Invoke wraps what the entry point throws, so the inner message is the useful
                    // one.
                    Console.WriteLine(name + " failed: " + e.InnerException.Message);
                }
            }
        }
    }
}
