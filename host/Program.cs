// The host's part, as the product's service does it: open a project on TheConfig, then call one member.
// usage: AOLConfigHost [-p password] [-n projectName] <projectFolder> <Member> [arg ...]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AOLConfigDLL;

public static class Host
{
    public static int Main(string[] args) => Run(args, Console.Out);

    public static int Run(string[] args, TextWriter w)
    {
        string sPw = "", sName = null;
        int i = 0;
        for (; i + 1 < args.Length && args[i].StartsWith("-"); i += 2)
            if (args[i] == "-p") sPw = args[i + 1]; else if (args[i] == "-n") sName = args[i + 1];
        if (args.Length - i < 2)
        {
            w.WriteLine("usage: AOLConfigHost [-p password] [-n projectName] <projectFolder> <Member> [arg ...]");
            return 2;
        }
        string sFolder = Path.GetFullPath(args[i]);
        Directory.CreateDirectory(sFolder);
        TheConfig oConfig = new TheConfig();
        oConfig.ProjectPath = sFolder;
        oConfig.ProjectPassword = sPw;
        oConfig.ProjectName = sName ?? new DirectoryInfo(sFolder).Name;
        AOLUtils.SQLDBUtils.CreateRunInfoDB(oConfig.ProjectName, sFolder); // the service keeps the run-info database open too
        string[] argv = args.Skip(i + 2).ToArray();
        try { return Call(oConfig, args[i + 1], argv, w); }
        finally { ConfigDLLAppContent.CloseCfgDBCn(); AOLUtils.SQLDBUtils.CloseDBConnection(ref AOLUtils.RunInfoDBUtils.m_cnRunInfoDBSQL, true); }
    }

    static int Call(TheConfig oConfig, string sMember, string[] argv, TextWriter w)
    {
        foreach (object oTarget in new object[] { oConfig, TheConfig.m_ConfigDLLAppContent })
        {
            Type t = oTarget.GetType();
            PropertyInfo p = t.GetProperty(sMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (p != null && argv.Length == 0 && p.CanRead) { Print(w, "", p.GetValue(p.GetGetMethod().IsStatic ? null : oTarget)); return 0; }
            if (p != null && argv.Length == 1 && p.CanWrite) { p.SetValue(oTarget, Convert(argv[0], p.PropertyType, oConfig)); return 0; }
            FieldInfo f = t.GetField(sMember, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (f != null && argv.Length == 0) { Print(w, "", f.GetValue(f.IsStatic ? null : oTarget)); return 0; }
            MethodInfo m = t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(x => x.Name == sMember && x.GetParameters().Count(q => !q.IsOut) == argv.Length);
            if (m == null) continue;
            ParameterInfo[] ps = m.GetParameters();
            object[] vals = new object[ps.Length];
            for (int k = 0, a = 0; k < ps.Length; k++)
            {
                Type pt = ps[k].ParameterType.IsByRef ? ps[k].ParameterType.GetElementType() : ps[k].ParameterType;
                vals[k] = ps[k].IsOut ? null : Convert(argv[a++], pt, oConfig);
            }
            object oRet = m.Invoke(m.IsStatic ? null : oTarget, vals);
            if (m.ReturnType != typeof(void)) Print(w, "", oRet);
            for (int k = 0; k < ps.Length; k++)
                if (ps[k].ParameterType.IsByRef) Print(w, ps[k].Name + " = ", vals[k]);
            return 0;
        }
        w.WriteLine("No member " + sMember + " taking " + argv.Length + " argument(s).");
        return 2;
    }

    // numbers, booleans and dates as text (invariant culture), enums by name or number,
    // lists, sets and arrays comma-separated, dictionaries as key=value;key=value, tuples as a|b|c,
    // "null" for null, an interface that TheConfig implements gets TheConfig.
    public static object Convert(string s, Type t, TheConfig oConfig)
    {
        if (s == "null") return null;
        if (t.IsInterface && t.IsInstanceOfType(oConfig)) return oConfig;
        if (t == typeof(AOLUtils.ICallBackAgent)) return new AOLUtils.CallBackAgent(null); // a progress callback: any text but "null"
        if (t == typeof(string) || t == typeof(object)) return s;
        if (t.IsEnum) return Enum.Parse(t, s, true);
        if (t.IsArray) return ToArray(s, t.GetElementType(), oConfig);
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
        if (t.IsGenericType && typeof(IDictionary).IsAssignableFrom(t))
        {
            IDictionary d = (IDictionary)Activator.CreateInstance(t);
            foreach (string e in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
                d[Convert(e.Substring(0, e.IndexOf('=')), t.GetGenericArguments()[0], oConfig)] = Convert(e.Substring(e.IndexOf('=') + 1), t.GetGenericArguments()[1], oConfig);
            return d;
        }
        if (typeof(ITuple).IsAssignableFrom(t))
            return Activator.CreateInstance(t, s.Split('|').Zip(t.GetGenericArguments(), (x, tx) => Convert(x, tx, oConfig)).ToArray());
        if (t == typeof(DateTime)) return DateTime.Parse(s, CultureInfo.InvariantCulture);
        return System.Convert.ChangeType(s, Nullable.GetUnderlyingType(t) ?? t, CultureInfo.InvariantCulture);
    }

    static Array ToArray(string s, Type te, TheConfig oConfig)
    {
        string[] parts = s == "" ? new string[0] : s.Split(',');
        Array a = Array.CreateInstance(te, parts.Length);
        for (int k = 0; k < parts.Length; k++) a.SetValue(Convert(parts[k], te, oConfig), k);
        return a;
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
        else if (o is DataSet ds) foreach (DataTable d in ds.Tables) Print(w, sLabel, d);
        else if (o is IDictionary dic)
        {
            w.WriteLine(sLabel + "(" + dic.Count + " items)");
            foreach (DictionaryEntry e in dic)
                if (e.Value is IEnumerable && !(e.Value is string)) Print(w, "  " + Text(e.Key) + " = ", e.Value);
                else w.WriteLine("  " + Text(e.Key) + " = " + Text(e.Value));
        }
        else if (o is IEnumerable en && !(o is string))
        {
            w.WriteLine(sLabel + "(" + en.Cast<object>().Count() + " items)");
            foreach (object x in en) w.WriteLine("  " + Text(x));
        }
        else w.WriteLine(sLabel + Text(o));
    }

    static string Text(object o) => o == null ? "null" : o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o.ToString();
}
