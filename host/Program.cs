// The host's part, as the product's service does it: open a project on TheConfig, then call one member.
// usage: AOLConfigHost [-p password] [-n projectName] [-s port] <projectFolder> <Member> [arg ...] [+ <Member> [arg ...]] ...
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Runtime.CompilerServices;
using AOLConfigDLL;
using AOLUtils;

public static class Host
{
    public static int Main(string[] args) => Run(args, Console.Out);

    public static int Run(string[] args, TextWriter w)
    {
        string sPw = "", sName = null, sPort = null;
        int i = 0;
        for (; i + 1 < args.Length && args[i].StartsWith("-"); i += 2)
            if (args[i] == "-p") sPw = args[i + 1]; else if (args[i] == "-n") sName = args[i + 1]; else if (args[i] == "-s") sPort = args[i + 1];
        if (args.Length - i < 2)
        {
            w.WriteLine("usage: AOLConfigHost [-p password] [-n projectName] [-s port] <projectFolder> <Member> [arg ...] [+ <Member> [arg ...]] ...");
            return 2;
        }
        string sFolder = Path.GetFullPath(args[i]);
        Directory.CreateDirectory(sFolder);
        TheConfig oConfig = new TheConfig();
        // -s: the host also plays the AOL service, offering its TheAOLDCOM at that port (SendCfgObjToSvc reaches it)
        if (sPort != null) AOLServiceDLL.TheAOLDCOM.Register(new AOLServiceDLL.TheAOLDCOM(), long.Parse(sPort), "AOLService");
        oConfig.ProjectPath = sFolder;
        oConfig.ProjectPassword = sPw;
        oConfig.ProjectName = sName ?? new DirectoryInfo(sFolder).Name;
        SQLDBUtils.CreateRunInfoDB(oConfig.ProjectName, sFolder); // the service keeps the run-info database open too
        // several calls in one run are separated by "+"; "Wait n" lets n seconds pass (clients calling over time)
        List<string> lstArg = args.Skip(i + 1).Append("+").ToList();
        try
        {
            for (int k = lstArg.IndexOf("+"), iRet = 0; k > 0; lstArg.RemoveRange(0, k + 1), k = lstArg.IndexOf("+"))
                if (lstArg[0] == "Wait" && k == 2) Thread.Sleep((int)(double.Parse(lstArg[1], CultureInfo.InvariantCulture) * 1000));
                else if ((iRet = Call(oConfig, lstArg[0], lstArg.GetRange(1, k - 1).ToArray(), w)) != 0) return iRet;
            return 0;
        }
        finally
        {
            // the service stops: its cleanup cycle ends and the configuration shuts down
            ConfigDLLAppContent.m_CfgTimerEnabled = false;
            ConfigDLLAppContent.m_CfgCycleThread?.Interrupt();
            ConfigDLLAppContent.m_CfgCycleThread?.Join();
            CfgCycle.ShutdownCfg();
            SQLDBUtils.CloseDBConnection(ref RunInfoDBUtils.m_cnRunInfoDBSQL, true);
        }
    }

    static TextWriter s_w = Console.Out;

    static int Call(TheConfig oConfig, string sMember, string[] argv, TextWriter w)
    {
        s_w = w;
        Exception exArg = null;
        IEnumerable<object> targets = new object[] { oConfig, TheConfig.m_ConfigDLLAppContent, typeof(TimestampOnplotClass) };
        int iDot = sMember.IndexOf('.');
        if (iDot > 0) // a member of a field or property: m_CIMIODeviceGroup.RefreshCollection
        {
            string sHead = sMember.Substring(0, iDot);
            sMember = sMember.Substring(iDot + 1);
            targets = targets.Select(o => (object)o.GetType().GetField(sHead, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)?.GetValue(o)
                ?? o.GetType().GetProperty(sHead, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)?.GetValue(o)).Where(o => o != null).ToList();
        }
        foreach (object oTarget in targets)
        {
            Type t = oTarget as Type ?? oTarget.GetType(); // TimestampOnplotClass: its static members
            PropertyInfo p = t.GetProperty(sMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (p != null && argv.Length == 0 && p.CanRead) { Print(w, "", p.GetValue(p.GetGetMethod().IsStatic ? null : oTarget)); return 0; }
            FieldInfo f = t.GetField(sMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (f != null && argv.Length == 0) { Print(w, "", f.GetValue(f.IsStatic ? null : oTarget)); return 0; }
            // of the overloads taking that many arguments, the first whose arguments convert
            MethodInfo m = null;
            ParameterInfo[] ps = null;
            object[] vals = null;
            foreach (MethodInfo x in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(x => x.Name == sMember && x.GetParameters().Count(q => !q.IsOut) == argv.Length))
            {
                try { vals = Args(x.GetParameters(), argv, oConfig); } catch (Exception ex) { exArg = ex; continue; }
                m = x; ps = x.GetParameters(); break;
            }
            if (m == null) continue;
            object oRet = m.Invoke(m.IsStatic ? null : oTarget, vals);
            if (m.ReturnType != typeof(void)) Print(w, "", oRet);
            for (int k = 0; k < ps.Length; k++)
                if (ps[k].ParameterType.IsByRef) Print(w, ps[k].Name + " = ", vals[k]);
            return 0;
        }
        if (exArg != null) throw exArg; // the member is there, an argument is not written as its type needs
        w.WriteLine("No member " + sMember + " taking " + argv.Length + " argument(s).");
        return 2;
    }

    static object[] Args(ParameterInfo[] ps, string[] argv, TheConfig oConfig)
    {
        object[] vals = new object[ps.Length];
        for (int k = 0, a = 0; k < ps.Length; k++)
        {
            Type pt = ps[k].ParameterType.IsByRef ? ps[k].ParameterType.GetElementType() : ps[k].ParameterType;
            vals[k] = ps[k].IsOut ? null : Convert(argv[a++], pt, oConfig);
        }
        return vals;
    }

    // numbers, booleans and dates as text (invariant culture), enums by name or number,
    // lists, sets and arrays comma-separated, "null" for null, an interface that TheConfig implements gets TheConfig,
    // an ICallBackAgent one that prints the task's messages, a client's AOLClientForConfig is given by its process id.
    public static object Convert(string s, Type t, TheConfig oConfig)
    {
        if (s == "null") return null;
        if (t.IsInterface && t.IsInstanceOfType(oConfig)) return oConfig;
        if (t == typeof(ICallBackAgent)) return new CallBackAgent(m => s_w.WriteLine("message: " + m));
        if (t == typeof(AOLClientForConfig)) return new AOLClientForConfig { PID = int.Parse(s) };
        if (t.IsArray && t.GetArrayRank() == 2) return Array.CreateInstance(t.GetElementType(), 0, 0);
        if (t == typeof(string) || t == typeof(object)) return s;
        if (t.IsEnum) return Enum.Parse(t, s, true);
        if (t.IsArray) return ToArray(s, t.GetElementType(), oConfig);
        if (t == typeof(DataTable)) return ToDataTable(s);
        if (t.IsGenericType && typeof(IList).IsAssignableFrom(t))
        {
            IList l = (IList)Activator.CreateInstance(t);
            foreach (object o in ToArray(s, t.GetGenericArguments()[0], oConfig)) l.Add(o);
            return l;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
        {
            object h = Activator.CreateInstance(t);
            foreach (object o in ToArray(s, t.GetGenericArguments()[0], oConfig)) t.GetMethod("Add").Invoke(h, new[] { o });
            return h;
        }
        if (t.IsGenericType && (typeof(IDictionary).IsAssignableFrom(t) || t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IDictionary<,>)))
        {
            Type[] kv = t.GetGenericArguments();
            IDictionary d = (IDictionary)Activator.CreateInstance(t.IsInterface ? typeof(System.Collections.Generic.Dictionary<,>).MakeGenericType(kv) : t);
            foreach (string e in Split(s))
                d[Convert(e.Substring(0, e.IndexOf('=')), kv[0], oConfig)] = Convert(Unwrap(e.Substring(e.IndexOf('=') + 1)), kv[1], oConfig);
            return d;
        }
        if (t.FullName.StartsWith("System.ValueTuple`") || t.FullName.StartsWith("System.Tuple`"))
            return Activator.CreateInstance(t, Split(Unwrap(s)).Select((x, k) => Convert(x, t.GetGenericArguments()[k], oConfig)).ToArray());
        if (t == typeof(DateTime)) return DateTime.Parse(s, CultureInfo.InvariantCulture);
        return System.Convert.ChangeType(s, Nullable.GetUnderlyingType(t) ?? t, CultureInfo.InvariantCulture);
    }

    // lists as a,b; dictionaries as k=v,k=v; a value that is itself a dictionary in braces {k=v,...}, a tuple in parentheses (a,b)
    static string[] Split(string s)
    {
        System.Collections.Generic.List<string> l = new System.Collections.Generic.List<string>();
        for (int i = 0, iStart = 0, iDepth = 0; i <= s.Length; i++)
            if (i == s.Length || s[i] == ',' && iDepth == 0) { if (s != "") l.Add(s.Substring(iStart, i - iStart)); iStart = i + 1; }
            else iDepth += "{(".IndexOf(s[i]) >= 0 ? 1 : "})".IndexOf(s[i]) >= 0 ? -1 : 0;
        return l.ToArray();
    }

    static string Unwrap(string s) => s.Length > 1 && (s[0] == '{' || s[0] == '(') ? s.Substring(1, s.Length - 2) : s;

    static Array ToArray(string s, Type te, TheConfig oConfig)
    {
        string[] parts = Split(s);
        Array a = Array.CreateInstance(te, parts.Length);
        for (int k = 0; k < parts.Length; k++) a.SetValue(Convert(parts[k], te, oConfig), k);
        return a;
    }

    // a header line of column names, then one line per row, tab-separated: each row an added row
    static DataTable ToDataTable(string s)
    {
        string[] lines = s.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        DataTable dt = new DataTable();
        foreach (string c in lines[0].Split('\t')) dt.Columns.Add(c);
        foreach (string l in lines.Skip(1)) dt.Rows.Add(l.Split('\t').Select(v => v == "" ? (object)DBNull.Value : v).ToArray());
        return dt;
    }

    // a DataTable as rows, lists and dictionaries item by item
    public static void Print(TextWriter w, string sLabel, object o)
    {
        if (o is DataTable dt)
        {
            w.WriteLine(sLabel + dt.TableName + " (" + dt.Rows.Count + " rows)");
            w.WriteLine(string.Join("\t", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow r in dt.Rows) w.WriteLine(string.Join("\t", r.ItemArray.Select(Text)));
        }
        else if (o is Array a2 && a2.Rank == 2)
        {
            w.WriteLine(sLabel + "(" + a2.GetLength(0) + " x " + a2.GetLength(1) + ")");
            for (int r = 0; r < a2.GetLength(0); r++) w.WriteLine("  " + string.Join("\t", Enumerable.Range(0, a2.GetLength(1)).Select(c => Text(a2.GetValue(r, c)))));
        }
        else if (o is IDictionary dic)
        {
            w.WriteLine(sLabel + "(" + dic.Count + " items)");
            foreach (DictionaryEntry e in dic) w.WriteLine("  " + Text(e.Key) + " = " + Text(e.Value));
        }
        else if (o is IEnumerable en && !(o is string))
        {
            w.WriteLine(sLabel + "(" + en.Cast<object>().Count() + " items)");
            foreach (object x in en) if (x is DataTable) Print(w, "  ", x); else w.WriteLine("  " + Text(x));
        }
        else w.WriteLine(sLabel + Text(o));
    }

    // nested lists and dictionaries inline: [a, b], {k: v}
    static string Text(object o) => o == null ? "null" : o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
        : o is IDictionary d ? "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => Text(k) + ": " + Text(d[k]))) + "}"
        : o is IEnumerable en && !(o is string) ? "[" + string.Join(", ", en.Cast<object>().Select(Text)) + "]" : o.ToString();
}
