// Stand-in for the Crestron Home host: not the real Crestron Home. It loads a driver assembly
// through its entry-point attribute and takes one command a line from standard input:
//   apply Key=Value ...          the wizard's final Apply
//   step StepId|- Key=Value ...  one wizard step (- for none)
//   clear Key ...                clear wizard values
//   show                         the wizard with its current values
//   devices                      the registered sub-controllers
//   get <controllerId> <propertyId>
//   do <controllerId> <commandId> [arguments]   ("quoted text" keeps its spaces)
//   quit
// It prints the driver's log lines, each property or wizard value change that differs from the
// last one printed, and each command's result. Typed numbers become long, true/false bool.
// Usage: dotnet run -- [driver assembly, default SchlageLockDriver.dll beside the host]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

string driverPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppContext.BaseDirectory, "SchlageLockDriver.dll");
var output = new object();
var lastPrinted = new Dictionary<string, string>();

void Print(string line)
{
    lock (output) Console.WriteLine(line);
}

void PrintChange(string source, string id, string value)
{
    lock (output)
    {
        if (lastPrinted.TryGetValue(source + " " + id, out string last) && last == value) return;
        lastPrinted[source + " " + id] = value;
        Console.WriteLine(source + " " + id + " = " + value);
    }
}

void Watch(ReflectedAttributeDriverEntity entity)
{
    entity.PropertyChanged += (e, id, value) => PrintChange(e.ControllerId, id, value.ToString());
    entity.SubControllersAdded += added =>
    {
        foreach (ConfigurableDriverEntity controller in added)
        {
            Print("registered " + controller.ControllerId);
            Watch(controller.Entity);
        }
    };
}

ConfigurableDriverEntity root = DriverEntryPoint.Start(Assembly.LoadFrom(driverPath),
    new DriverControllerLogger((id, level, message) => Print("[" + level + "] " + id + ": " + message)));
DataDrivenConfigurationController wizard = root.ConfigurationController;
Watch(root.Entity);
wizard.ValuesChanged += changes =>
{
    foreach (var pair in changes) PrintChange("wizard", pair.Key, pair.Value?.ToString() ?? "null");
};
Print("Started " + root.ControllerId + " from " + driverPath);

ReflectedAttributeDriverEntity Find(string controllerId)
{
    if (controllerId == root.ControllerId) return root.Entity;
    return root.Entity.SubControllers.FirstOrDefault(c => c.ControllerId == controllerId)?.Entity
        ?? throw new ArgumentException("No controller " + controllerId + ".");
}

Dictionary<string, DriverEntityValue?> Typed(IEnumerable<string> pairs)
{
    var values = new Dictionary<string, DriverEntityValue?>();
    foreach (string pair in pairs)
    {
        int equals = pair.IndexOf('=');
        string key = equals < 0 ? pair : pair.Substring(0, equals);
        string text = equals < 0 ? "" : pair.Substring(equals + 1);
        values[key] = long.TryParse(text, out long number) ? new DriverEntityValue(number)
            : bool.TryParse(text, out bool flag) ? new DriverEntityValue(flag)
            : new DriverEntityValue(text);
    }
    return values;
}

void PrintErrors(ConfigurationItemErrors errors)
{
    if (errors == null || errors.FieldErrors == null || errors.FieldErrors.Count == 0)
        Print("ok");
    else
        foreach (var error in errors.FieldErrors) Print("error " + error.Key + ": " + error.Value);
}

string line;
while ((line = Console.ReadLine()) != null)
{
    List<string> words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToList();
    if (words.Count == 0) continue;
    try
    {
        switch (words[0])
        {
            case "apply":
                PrintErrors(wizard.ApplyAll(Typed(words.Skip(1))));
                break;
            case "step":
                PrintErrors(wizard.ApplyStep(words[1] == "-" ? null : words[1], Typed(words.Skip(2))));
                break;
            case "clear":
                PrintErrors(wizard.ClearValues(words.Skip(1)));
                break;
            case "show":
                IDictionary<string, DriverEntityValue?> values = wizard.Values;
                foreach (var step in wizard.Steps)
                {
                    Print(step.Id);
                    foreach (var item in step.Items)
                    {
                        string value = values.TryGetValue(item.Id, out var v) && v != null ? v.ToString() : "";
                        Print("  " + item.Id + " (" + item.Label + ") = " + (item.Type == "password" && value != "" ? "********" : value));
                    }
                }
                break;
            case "devices":
                foreach (ConfigurableDriverEntity controller in root.Entity.SubControllers) Print(controller.ControllerId);
                break;
            case "get":
                Print(words[1] + " " + words[2] + " = " + Find(words[1]).GetPropertyValue(words[2]));
                break;
            case "do":
                Print("-> " + Find(words[1]).RunCommand(words[2], words.Skip(3).ToList()));
                break;
            case "quit":
                return;
            default:
                Print("unknown command " + words[0]);
                break;
        }
    }
    catch (Exception e)
    {
        Print("error: " + e.Message);
    }
}
