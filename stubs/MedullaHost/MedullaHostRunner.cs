// Stand-in for the Medulla cart host (not available): creates the cart plug-in DiverCartDefinition, builds its chassis,
// calls CommunicationInit(), runs each [UseLadderLogic] routine every scanInterval ms on its own thread with its own
// iteration counter, runs the [UseManualController] with the transmitter's input, and answers typed commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using CartActivator;
using MedullaAdapter;

namespace MedullaHost
{
    /// <summary>
    /// Start sets ghost mode, builds the chassis and opens communication before it creates any
    /// routine or manual controller; with scan off it only creates them. Each scan thread keeps a
    /// fixed rate by adding the interval to its own deadline, and restarts the schedule from now
    /// when a scan overruns. It prints an exception unless the previous scan failed with the same
    /// message. Execute walks a dotted path from the cart through fields, properties and list
    /// indexes, and parses values invariantly (hex after a 0x prefix, enums ignoring case). It
    /// reports reflection errors by their inner message and answers any unmatched or malformed
    /// command with the help text. Stop clears the running flag and joins every scan thread before
    /// closing the cart's bridge, if there is one.
    /// </summary>
    public class MedullaHostRunner
    {
        public const string Help = "commands: get FIELD | set FIELD VALUE | call METHOD | remote MODE X Y | quit   (FIELD may be a path: Bridge.InputByte, Bridge.Drives.0.ErrorCode)";
        const int ManualScanInterval = 50;   // ms, the transmitter's frame rate

        public readonly DiverCartDefinition Cart = new DiverCartDefinition();
        public readonly List<LadderLogic<DiverCartDefinition>> Routines = new List<LadderLogic<DiverCartDefinition>>();
        public ManualController<DiverCartDefinition> Manual;
        readonly List<Thread> _threads = new List<Thread>();
        volatile bool _running;

        // scan: false leaves the routines to the caller (Routines[i].Operation).
        public void Start(bool ghost, bool scan = true)
        {
            Cart.GhostMode = ghost;
            Cart.InitChassis();
            Cart.CommunicationInit();
            _running = true;
            foreach (var use in typeof(DiverCartDefinition).GetCustomAttributes<UseLadderLogicAttribute>())
            {
                var logic = (LadderLogic<DiverCartDefinition>)Activator.CreateInstance(use.logic);
                logic.cart = Cart;
                Routines.Add(logic);
                if (scan) Run(use.logic.Name, use.scanInterval, logic.Operation);
            }
            var manual = typeof(DiverCartDefinition).GetCustomAttribute<UseManualControllerAttribute>();
            if (manual != null)
            {
                Manual = (ManualController<DiverCartDefinition>)Activator.CreateInstance(manual.manualController);
                Manual.cart = Cart;
                if (scan) Run(manual.manualController.Name, ManualScanInterval, Manual.Operation);
            }
        }

        void Run(string name, int interval, Action<int> operation)
        {
            var thread = new Thread(() =>
            {
                int iteration = 0;
                string lastError = null;
                var next = DateTime.Now;
                while (_running)
                {
                    try
                    {
                        operation(iteration++);
                        lastError = null;
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message != lastError) Console.WriteLine($"{name}: {ex.GetType().Name}: {ex.Message}");
                        lastError = ex.Message;
                    }
                    next += TimeSpan.FromMilliseconds(interval);
                    var wait = next - DateTime.Now;
                    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                    else next = DateTime.Now;
                }
            }) { IsBackground = true, Name = name };
            _threads.Add(thread);
            thread.Start();
        }

        public void Stop()
        {
            _running = false;
            foreach (var thread in _threads) thread.Join();
            _threads.Clear();
            Cart.Bridge?.Close();
        }

        public string Execute(string line)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (parts.FirstOrDefault())
                {
                    case null:
                        return "";
                    case "get" when parts.Length == 2:
                        {
                            var (target, name) = Locate(parts[1]);
                            return Format(Read(target, name));
                        }
                    case "set" when parts.Length == 3:
                        {
                            var (target, name) = Locate(parts[1]);
                            Write(target, name, parts[2]);
                            return $"{parts[1]} = {Format(Read(target, name))}";
                        }
                    case "call" when parts.Length == 2:
                        var method = typeof(DiverCartDefinition).GetMethod(parts[1]);
                        if (method?.GetCustomAttribute<IOObjectUtilityAttribute>() == null) return $"no button {parts[1]}";
                        method.Invoke(Cart, null);
                        return "ok";
                    case "remote" when parts.Length == 4 && Manual != null:
                        Manual.Mode = parts[1];
                        Manual.X = float.Parse(parts[2], CultureInfo.InvariantCulture);
                        Manual.Y = float.Parse(parts[3], CultureInfo.InvariantCulture);
                        Manual.InputTime = DateTime.Now;
                        return "ok";
                    case "quit":
                        Stop();
                        return "bye";
                }
            }
            catch (Exception ex)
            {
                return "error: " + (ex.InnerException ?? ex).Message;
            }
            return Help;
        }

        (object, string) Locate(string path)
        {
            var names = path.Split('.');
            object target = Cart;
            for (int i = 0; i < names.Length - 1; i++) target = Read(target, names[i]);
            return (target, names[names.Length - 1]);
        }

        static object Read(object target, string name)
        {
            if (target is IList list && int.TryParse(name, out int index)) return list[index];
            var field = target?.GetType().GetField(name);
            if (field != null) return field.GetValue(target);
            var property = target?.GetType().GetProperty(name) ?? throw new ArgumentException($"no field {name}");
            return property.GetValue(target);
        }

        static void Write(object target, string name, string text)
        {
            if (target is IList list && int.TryParse(name, out int index))
                list[index] = Parse(text, target.GetType().GetElementType());
            else if (target?.GetType().GetField(name) is FieldInfo field)
                field.SetValue(target, Parse(text, field.FieldType));
            else
            {
                var property = target?.GetType().GetProperty(name) ?? throw new ArgumentException($"no field {name}");
                property.SetValue(target, Parse(text, property.PropertyType));
            }
        }

        static object Parse(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (text.StartsWith("0x")) return Convert.ChangeType(Convert.ToInt64(text.Substring(2), 16), type, CultureInfo.InvariantCulture);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        static string Format(object value)
        {
            if (value is IEnumerable items && !(value is string))
                return string.Join(" ", items.Cast<object>().Select(Format));
            return value is float f ? f.ToString("0.####", CultureInfo.InvariantCulture)
                : value is double d ? d.ToString("0.####", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "null";
        }
    }
}
