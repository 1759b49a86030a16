/*
 * Drives objects in other assemblies through reflection, using caret-delimited command strings
 * handled by the static entry points of CInvoke. A command names an assembly nickname, an instance
 * nickname and a member. The assembly is looked up in ss_assemblies, where LoadAssembly put a
 * CAssembly. The object is looked up in the ss_instances table, where CreateType put a CInstance.
 * CInstance turns string arguments into typed values through GetParams and CreateParam, then calls
 * constructors, methods and property accessors. GetAssembly and GetInstance report hits through
 * the shared statics WorkAssembly and WorkInstance, which callers read straight after the lookup,
 * and each entry point also leaves its status in the static Result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Globalization;

namespace SSWorkBench
{
    public class CBase
    {
        public string NickName;
        public CBase(string name)
        {
            NickName = name;
        }
    }
    /// <summary>
    /// Holds one assembly loaded from a file path; a load failure is swallowed and leaves
    /// m_assembly null, which LoadAssembly tests to decide whether to keep it.
    /// </summary>
    public class CAssembly : CBase
    {
        public string Path;
        public Assembly m_assembly = null;
        public CAssembly(string nick, string path) : base(nick)
        {
            try
            {
                Path = path;
                m_assembly = Assembly.LoadFrom(path);
            }
            catch (Exception) { m_assembly = null; };            
        }
    }
    /// <summary>
    /// Wraps one object created by reflection, together with its cached type, public methods and
    /// public constructors; Result keeps the value from the latest Invoke or GetProperty.
    /// </summary>
    public class CInstance : CBase
    {
        public string Name;
        public object Result;
        public object m_instance = null;
        public Assembly m_assembly = null;
        public Type m_type = null;
        public MethodInfo[] m_methods = null;
        public ConstructorInfo[] m_constructors = null;

        public CInstance(Assembly assembly, string Nick, string Typename, string[] Args) : base(Nick)
        {
            try
            {
                // Name keeps everything after the first dot, so "A.B.C" becomes "B.C".
                int i = Typename.IndexOf('.');
                if (i == -1)
                    Name = Typename;
                else 
                    Name = Typename.Substring(i + 1);
                m_assembly = assembly;
                // GetType returns null for an unknown name, and the next line then throws into the
                // outer catch, which leaves m_instance null.
                m_type = m_assembly.GetType(Typename);
                m_methods = m_type.GetMethods();
                m_constructors = m_type.GetConstructors();
                // The first constructor whose parameter count matches and whose arguments all
                // convert is used; if its Invoke throws, the outer catch runs and the
                // parameterless fallback is skipped.
                if (Args != null && Args.Length>0)
                {
                    foreach (ConstructorInfo c in m_constructors)
                    {
                        ParameterInfo[] p = c.GetParameters();
                        if (p.Length == Args.Length && m_instance == null)
                        {
                            object[] o = null;
                            try
                            {
                                o = GetParams(p, Args);
                            }
                            catch (Exception) { o = null; }
                            if (o != null)
                                m_instance = c.Invoke(o);
                        }
                    }
                }
                // With no arguments, or no usable constructor, the parameterless constructor is
                // tried; if the type lacks one, the exception leaves m_instance null.
                if (m_instance == null)
                {
                    m_instance = Activator.CreateInstance(m_type);
                }
            }
            catch (Exception) { m_instance = null; }
        }


        /// <summary>
        /// Tries every public method with this name (compared case-sensitively) and runs the first
        /// whose parameter count matches the arguments. A null args matches only parameterless
        /// methods. A conversion or call failure is logged and the next overload is tried.
        /// MissingMethodException is thrown only when no overload succeeds.
        /// </summary>
        public object Invoke(string MethodName, string[] args)
        {
            Result = null;
            foreach (MethodInfo m in m_methods)
            {
                try
                {
                    if (string.Compare(m.Name, MethodName, false, CultureInfo.InvariantCulture) == 0)
                    {
                        ParameterInfo[] ParamList = m.GetParameters();
                        object[] Params = null;
                        if ((args != null && args.Length == ParamList.Length) || (args == null && ParamList.Length == 0))
                        {
                            // Params stays null for a parameterless method.
                            if (ParamList.Length > 0)
                                Params = GetParams(ParamList, args);
                            Result = m.Invoke(m_instance, Params);
                            if (Result == null)
                                Debug.WriteLine(m.Name + " returned null");
                            else if (Result.GetType().IsPrimitive)
                                Debug.WriteLine(m.Name + " returned " + Result.ToString());
                            else
                                Debug.WriteLine(m.Name + " returned " + Result.ToString());
                            return Result;
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                    Result = null;
                }
            }
            throw new MissingMethodException(m_type.FullName, MethodName);
        }

        /// <summary>
        /// Writes the property through its setter, using only the first converted argument. A
        /// missing or read-only property returns ActionInvokeFail. Null args throws at the Length
        /// check, and that exception, like any conversion exception, gives ActionException.
        /// </summary>
        public TResult SetProperty(string name, string[] args)
        {
            TResult Status = TResult.ActionInvokeFail;
            try
            {
                PropertyInfo pInfo = m_type.GetProperty(name);
                if (pInfo != null)
                {
                    if (pInfo.CanWrite)
                    {
                        object[] Params = null;
                        MethodInfo setfunc = pInfo.GetSetMethod();
                        ParameterInfo[] param = setfunc.GetParameters();
                        if (param.Length != args.Length)
                            Debug.WriteLine("Set Property:" + pInfo.Name + ", incorrect number of arguments");
                        else if (param.Length > 0)
                        {
                            if (param != null)
                                Params = GetParams(param, args);
                            if (Params != null)
                            {
                                pInfo.SetValue(m_instance, Params[0], null);
                                Debug.WriteLine("Set Property:" + pInfo.Name + "=" + Params[0]);
                                Status = TResult.ActionInvokedOk;
                            }
                            else
                            {
                                Debug.WriteLine("Set Property:" + pInfo.Name + " failed to convert parameter:" + args[0]);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine("Set Property:" + name + " failed " + e.Message);
                Status = TResult.ActionException;
            }
            return Status;
        }

        /// <summary>
        /// Reads a property into Result and stores the string "null" in place of a null value. A
        /// missing property gives ActionInvokeFail and an unreadable one gives ActionException;
        /// exceptions from the getter reach the caller.
        /// </summary>
        public TResult GetProperty(string name)
        {
            TResult Status = TResult.ActionInvokeFail;
            PropertyInfo pInfo = m_type.GetProperty(name);
            if (pInfo != null)
            {
                if (pInfo.CanRead)
                {
                    Result = pInfo.GetValue(m_instance, null);
                    if (Result == null)
                    {
                        Result = "null";
                    }
                    Debug.WriteLine("Get Property:" + pInfo.Name + " returned:" + Result);
                    Status = TResult.ActionInvokedOk;
                }
                else
                {
                    Debug.WriteLine("Get Property:" + pInfo.Name + ", failed no read access");
                    Status = TResult.ActionException;
                }
            }
            return Status;
        }

        /// <summary>
        /// Looks only at the first character, so an empty string throws.
        /// </summary>
        public static bool IsLiteral(string arg)
        {
            if (arg[0] == '"' || arg[0] == '\'')
                return true;
            return false;
        }

        /// <summary>
        /// Any comma marks an array, and GetParams tests this before literals, so a quoted argument
        /// containing a comma also goes down the array path.
        /// </summary>
        public static bool IsArray(string arg)
        {
            if (arg.IndexOf(',') == -1)
                return false;
            return true;
        }

        /// <summary>
        /// Drops the first and last characters, e.g. "'42'" becomes "42".
        /// </summary>
        public static string GetLiteral(string arg)
        {
            return arg.Substring(1, arg.Length-2);
        }

        /// <summary>
        /// Turns one argument string into a value of ParamType. A quoted literal is converted from
        /// its inner text. A bare string that matches a stored instance nickname yields that
        /// object. Anything else is converted as written, with invariant culture, so "1.5" to
        /// Double gives 1.5. Calling CInvoke.GetInstance here also replaces CInvoke.WorkInstance as
        /// a side effect.
        /// </summary>
        public object CreateParam(string arg, Type ParamType)
        {
            object Result = null;
            if (IsLiteral(arg))
                Result = Convert.ChangeType(GetLiteral(arg), ParamType, CultureInfo.InvariantCulture);
            else if (CInvoke.GetInstance(arg))
                Result = CInvoke.WorkInstance.m_instance;
            else
                Result = Convert.ChangeType(arg, ParamType, CultureInfo.InvariantCulture);
            return Result;
        }
        /// <summary>
        /// Builds a typed array from a comma list. With int[] and "1,2,3", each part goes through
        /// CreateParam into an object array, and Array.Copy then unboxes the values into
        /// int[]{1,2,3}. A failed element logs the error and returns null. A parameter that is not
        /// an array type has a null element type, and the throw from CreateInstance happens outside
        /// the try.
        /// </summary>
        public Array CreateArrayParam(string arg, ParameterInfo ParamInfo)
        {
            Array Result = null;
            string[] Elements = arg.Split(',');
            if (Elements.Length > 0)
            {
                Array objAll = Array.CreateInstance(Type.GetType("System.Object"), Elements.Length);
                Type ParamType = ParamInfo.ParameterType;
                Type ElementType = ParamType.GetElementType();
                Result = Array.CreateInstance(ElementType, Elements.Length);
                try
                {
                    int i = 0;
                    foreach (string e in Elements)
                        objAll.SetValue(CreateParam(e, ElementType), i++);
                    Array.Copy(objAll, Result, objAll.Length);
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                    Result = null;
                }
            }
            return Result;
        }

        /// <summary>
        /// Returns null when the counts differ. Otherwise it returns one value per argument, where
        /// "null" in any letter case becomes a null argument.
        /// </summary>
        public object[] GetParams(ParameterInfo[] Params, string[] Args)
        {
            object[] objParams = null;
            if (Params.Length == Args.Length)
            {
                objParams = new object[Args.Length];
                for (int i = 0; i < Args.Length; i++)
                {
                    if (string.Compare(Args[i], "null", true) == 0)
                        objParams[i] = null;
                    else if (IsArray(Args[i]))
                        objParams[i] = CreateArrayParam(Args[i],Params[i]);
                    else
                        objParams[i] = CreateParam(Args[i],Params[i].ParameterType);
                }
            }
            return objParams;
        }
    }
    /// <summary>
    /// Status codes; the CInvoke entry points return them cast to int.
    /// </summary>
    public enum TResult
    {
        ActionUnknown = 0,
        ActionInvokeFail = 1,
        ActionLoadAssemblyFail = 2,
        ActionCreateTypeFail = 3,
        ActionFail = 4,
        ActionSuccess = 5,
        ActionLoadedAssemblyOk = 6,
        ActionAssemblyExists = 7,
        ActionCreatedType = 8,
        ActionTypeExists = 9,
        ActionInvokedOk = 10,
        ActionAssemblyNotFound = 11,
        ActionTypeNotFound = 12,
        ActionException = 13,
    }
    /// <summary>
    /// Static command layer: every entry point takes one caret-delimited string and returns a
    /// TResult as int.
    /// </summary>
    public sealed class CInvoke
    {
        private class CustomException : Exception
        {
            public CustomException(string m) : base(m) { }
            public CustomException(string m, Exception n) : base(m, n) { }
        }

        public static TResult Result;
        /// <summary>
        /// Created on first use by GetAssembly, which LoadAssembly calls before it adds.
        /// </summary>
        public static List<CAssembly> ss_assemblies = null;
        /// <summary>
        /// Fixed at 100 slots, created on first use by GetInstance; only the first ssi_count slots
        /// are in use and they are kept contiguous. CreateType writing past the end throws and
        /// reports ActionFail.
        /// </summary>
        public static CInstance[] ss_instances = null;
        public static int ssi_count = 0;

        public static FileStream LogFile = null;
        public static StreamWriter Writer = null;
        public CInvoke()
        {
        }

        /// <summary>
        /// The argument is ignored; the method signals a debugger break and returns ActionSuccess.
        /// </summary>
        public static int SSBreakPoint(string param)
        {
            Debugger.Break();
            return (int)TResult.ActionSuccess;
        }

        public static CInstance WorkInstance = null;
        public static CAssembly WorkAssembly = null;

        /// <summary>
        /// Linear search by nickname that sets WorkAssembly on a hit; on a miss WorkAssembly keeps
        /// its previous value.
        /// </summary>
        public static bool GetAssembly(string nick)
        {
            if (ss_assemblies == null)
            {
                ss_assemblies = new List<CAssembly>();
            }
            if (ss_assemblies.Count > 0)
            {
                foreach (CAssembly a in ss_assemblies)
                {
                    if (a.NickName == nick)
                    {
                        WorkAssembly = a;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Clears WorkInstance, then searches the in-use slots by nickname. The search covers every
        /// instance regardless of which assembly created it.
        /// </summary>
        public static bool GetInstance(string nick)
        {
            WorkInstance = null;
            Console.WriteLine("find " + nick);
            if (ss_instances == null)
            {
                ss_instances = new CInstance[100];
                for (int i = 0; i < 100; i++)
                {
                    ss_instances[i] = null;
                }
            }
            for (int i = 0; i < ssi_count; i++)
            {
                CInstance o = ss_instances[i];
                if (o.NickName == nick)
                {
                    WorkInstance = o;
                    return true;
                }
            }
            return false;
        }

        public static string[] Split(string command)
        {
            char[] Delimiter = new char[1]{'^'};
            return command.Split(Delimiter);
        }

        /// <summary>
        /// Expects "nick^path"; without a caret, args[1] throws to the caller because nothing here
        /// catches it. An already-known nickname returns ActionAssemblyExists without loading
        /// again.
        /// </summary>
        public static int LoadAssembly(string arg)
        {
            Result = TResult.ActionFail;
            string[] args = Split(arg);
            string nick = args[0];
            string path = args[1];
            Result = TResult.ActionAssemblyExists;
            if (!GetAssembly(nick))
            {
                Result = TResult.ActionLoadAssemblyFail;
                CAssembly assembly = new CAssembly(nick, path);
                if (assembly.m_assembly != null)
                {
                    Result = TResult.ActionLoadedAssemblyOk;
                    ss_assemblies.Add(assembly);
                }
            }
            return (int)Result;
        }

        /// <summary>
        /// Expects "asmNick^instNick^Type^x^ctorArgs...". The fourth field is read but unused; it
        /// must still be present, or the index throws and the result is ActionFail. For example,
        /// "lib^calc^Ns.Calc^-^'3'^4" passes ["'3'","4"] to the constructor. An unknown assembly
        /// gives ActionAssemblyNotFound and a taken instance nickname gives ActionTypeExists.
        /// </summary>
        public static int CreateType(string Command)
        {
            try
            {
                Result = TResult.ActionAssemblyNotFound;
                string[] args = Split(Command);
                string nick = args[0];
                string instancenick = args[1];
                string name = args[2];
                string padding = args[3];
                string[] CtorArgs = null;
                if (args.Length - 4 > 0)
                {
                    CtorArgs = new string[args.Length - 4];
                    Array.Copy(args, 4, CtorArgs, 0, CtorArgs.Length);
                }
                if (GetAssembly(nick))
                {
                    Result = TResult.ActionTypeExists;
                    // GetInstance here also allocates ss_instances on first use, before the store
                    // below.
                    if (!GetInstance(instancenick))
                    {
                        CInstance work = new CInstance(WorkAssembly.m_assembly, instancenick, name, CtorArgs);
                        Result = TResult.ActionCreateTypeFail;
                        if (work.m_instance != null)
                        {
                            ss_instances[ssi_count] = work;
                            Result = TResult.ActionCreatedType;
                            ssi_count++;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Result = TResult.ActionFail;
            }
            return (int)Result;
        }

        /// <summary>
        /// Expects "asmNick^instNick^prop"; the assembly nickname must exist even though the
        /// instance lookup ignores it.
        /// </summary>
        public static int GetProperty(string command)
        {
            try
            {
                Result = TResult.ActionInvokeFail;
                string[] args = Split(command);
                string nick = args[0];
                string instancenick = args[1];
                string propname = args[2];
                if (GetAssembly(nick))
                {
                    if (GetInstance(instancenick))
                    {
                        Result = WorkInstance.GetProperty(propname);
                    }
                }
            }
            catch (Exception e)
            {
                Result = TResult.ActionException;
            }
            return (int)Result;
        }

        /// <summary>
        /// Expects "asmNick^instNick^prop^x^value"; the fourth field is skipped, as in CreateType.
        /// </summary>
        public static int SetProperty(string command)
        {
            try
            {
                Result = TResult.ActionInvokeFail;
                string[] args = Split(command);
                string nick = args[0];
                string instancenick = args[1];
                string propname = args[2];
                string padding = args[3];
                string[] propargs = null;
                if (args.Length - 4 > 0)
                {
                    propargs = new string[args.Length - 4];
                    Array.Copy(args, 4, propargs, 0, propargs.Length);
                }
                if (GetAssembly(nick))
                {
                    if (GetInstance(instancenick))
                    {
                        Result = WorkInstance.SetProperty(propname, propargs);
                    }
                }
            }
            catch (Exception e)
            {
                Result = TResult.ActionException;
            }
            return (int)Result;
        }

        /// <summary>
        /// Same layout as SetProperty with method arguments after the fourth field. ActionInvokedOk
        /// means some overload ran, whatever it returned; the return value is kept only in that
        /// CInstance's Result field and logged.
        /// </summary>
        public static int Invoke(string command)
        {
            try
            {
                Result = TResult.ActionInvokeFail;
                string[] args = Split(command);
                string nick = args[0];
                string instancenick = args[1];
                string methodname = args[2];
                string padding = args[3];
                string[] methodargs = null;
                if (args.Length - 4 > 0)
                {
                    methodargs = new string[args.Length - 4];
                    Array.Copy(args, 4, methodargs, 0, methodargs.Length);
                }
                if (GetAssembly(nick))
                {
                    if (GetInstance(instancenick))
                    {
                        WorkInstance.Invoke(methodname, methodargs);
                        Result = TResult.ActionInvokedOk;
                    }
                }
            }
            catch (Exception e)
            {
                Result = TResult.ActionException;
            }
            return (int)Result;
        }

        /// <summary>
        /// The command text is ignored; every instance is dropped.
        /// </summary>
        public static int Reset(string Command)
        {
            return Delete("*");
        }

        /// <summary>
        /// Assemblies are untouched. An unknown nickname changes nothing and still returns
        /// ActionSuccess.
        /// </summary>
        public static int Delete(string Command)
        {
            // remove a single instance, or all with "*"
            bool found = false;
            for (int i=0; i < ssi_count; i++)
            {
                // Once the match is nulled, every later entry moves down one slot. With [a,b,c]
                // and "b", slot 1 is cleared, c moves to slot 1, and the count drops to 2.
                if (found)
                { // shuffle to close gap
                    ss_instances[i - 1] = ss_instances[i];
                    ss_instances[i] = null;
                }
                else
                {
                    if (Command == "*")
                    {
                        ss_instances[i] = null;
                    }
                    else
                    {
                        if (ss_instances[i].NickName == Command)
                        {   
                            ss_instances[i] = null;
                            found = true;
                        }
                    }
                }
            }
            if (Command == "*")
            {   // reset
                ssi_count = 0;
            }
            else if (found)
            {   // delete
                ssi_count--;
            }
            return (int)TResult.ActionSuccess;
        }
        
    }

}
