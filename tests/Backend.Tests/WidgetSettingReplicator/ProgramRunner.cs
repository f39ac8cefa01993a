// Test helper, compiled by the tests with mcs beside WidgetSettingReplicator.exe (not part of the
// test assembly): runs static methods of the program's classes in a process of its own, because
// the program's abort path (Program.Rollback) ends the process with Environment.Exit(-1).
// Arguments: <working folder> <step>... where a step is "Method|arg|..." of Program,
// "Class.Method|arg|..." of another class, or "dump|Field" to print a static field of Program.
// An argument "[a,b]" is a List<string>. RUNNER_LOG=1 sends the program's log to the console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

static class ProgramRunner
{
    const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    static int Main(string[] args)
    {
        Directory.SetCurrentDirectory(args[0]);
        Assembly asm = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WidgetSettingReplicator.exe"));
        Type program = asm.GetType("WidgetSettingReplicator.Program");
        Type logManager = Type.GetType("log4net.LogManager, log4net");
        if (Environment.GetEnvironmentVariable("RUNNER_LOG") == "1")
        {
            Type.GetType("log4net.Config.BasicConfigurator, log4net").GetMethod("Configure", Type.EmptyTypes).Invoke(null, null);
        }
        program.GetField("logger").SetValue(null, logManager.GetMethod("GetLogger", new Type[] { typeof(Type) }).Invoke(null, new object[] { program }));

        for (int i = 1; i < args.Length; i++)
        {
            string[] parts = args[i].Split('|');
            if (parts[0] == "dump")
            {
                Console.WriteLine(parts[1] + "=" + Render(program.GetField(parts[1], Static).GetValue(null)));
                continue;
            }
            int dot = parts[0].LastIndexOf('.');
            Type type = dot < 0 ? program : asm.GetType("WidgetSettingReplicator." + parts[0].Substring(0, dot));
            MethodInfo method = type.GetMethod(parts[0].Substring(dot + 1), Static);
            object[] values = new object[parts.Length - 1];
            for (int j = 1; j < parts.Length; j++)
            {
                values[j - 1] = parts[j].StartsWith("[") ? (object)new List<string>(parts[j].Trim('[', ']').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) : parts[j];
            }
            method.Invoke(null, values);
        }
        Console.WriteLine("RUNNER-END");
        return 0;
    }

    static string Render(object value)
    {
        if (value == null || value is string)
            return (string)value ?? "null";
        if (value is IDictionary)
        {
            List<string> entries = new List<string>();
            foreach (DictionaryEntry e in (IDictionary)value)
                entries.Add(e.Key + ":" + Render(e.Value));
            return "{" + string.Join(";", entries.ToArray()) + "}";
        }
        if (value is IEnumerable)
        {
            List<string> items = new List<string>();
            foreach (object o in (IEnumerable)value)
                items.Add(Render(o));
            return "[" + string.Join(";", items.ToArray()) + "]";
        }
        if (value.GetType().Namespace == "WidgetSettingReplicator")
        {
            List<string> fields = new List<string>();
            foreach (FieldInfo f in value.GetType().GetFields())
                fields.Add(f.Name + "=" + Render(f.GetValue(value)));
            return "(" + string.Join(",", fields.ToArray()) + ")";
        }
        PropertyInfo userName = value.GetType().GetProperty("UserName");
        return userName != null ? (string)userName.GetValue(value, null) : value.ToString();
    }
}
