// Stand-in for the Clumsy pilot host program (closed, not available): it builds the simulated cart and its
// MultiWheelChassis, loads PilotConfig, creates PilotDefinition, serves PicoHttpServer, calls StandardInit and
// runs the operator's typed commands: list, test NAME [Field=value ...], stop, agv METHOD ARGS..., pose, quit. While a test
// waits at UI.GetInput / UI.GetPoint, the next typed line answers it. `agv` calls a public method of the car's one AGV by
// name with the typed arguments, as the dispatcher does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsySim;
using FundamentalLib;
using MDCSToolBox.Clumsy.Pilot;
using MultiWheelC;
using Newtonsoft.Json;

namespace ClumsyHost
{
    public class PilotHost
    {
        public readonly SimCart Cart;
        public readonly PilotDefinition Pilot;
        public readonly int Port;
        public Action<string> Out = Console.WriteLine;
        /// <summary>The [MovementTest] classes, by class name.</summary>
        public readonly Dictionary<string, Type> Tests;
        public string RunningName { get; private set; }
        public string LastResult { get; private set; }

        /// <summary>The dispatcher's interface to this car, created at the first `agv` command.</summary>
        public AGV Agv;
        public readonly Detour Detour;
        MovementTest _running;
        Thread _thread;

        /// <summary>Loads the config (Newtonsoft) from a file, or the defaults when there is none.</summary>
        public static PilotConfig LoadConfig(string path) =>
            path == null ? new PilotConfig() : JsonConvert.DeserializeObject<PilotConfig>(File.ReadAllText(path));

        public PilotHost(PilotConfig conf, int port, SimScene scene = null)
        {
            PilotDefinition.Conf = conf;
            Cart = new SimCart { Scene = scene ?? new SimScene() };
            Cart.Chassis.AccPerSecond = Cart.Chassis.DeAccPerSecond = 0.5f;
            BasicPilotBase.Chassis = Cart.Chassis;
            Pilot = new PilotDefinition();
            PilotDefinition.Self = Pilot;
            Cart.Pilot = Pilot;
            Cart.Start();
            Port = port;
            WebAPI.port = port;
            PicoHttpServer.Start(port);
            try { Detour = new Detour(Cart, conf.DetourEndpoint); }
            catch (HttpListenerException ex) { Out?.Invoke($"Detour stand-in not served on {conf.DetourEndpoint}: {ex.Message}"); }
            Tests = typeof(PilotDefinition).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(MovementTest).IsAssignableFrom(t) && t.GetCustomAttribute<MovementTestAttribute>() != null)
                .ToDictionary(t => t.Name);
            Pilot.StandardInit();
        }

        /// <summary>One typed line in, the host's answer out.</summary>
        public string Handle(string line)
        {
            if (UI.Prompt != null && RunningName != null)
            {
                UI.Answer(line);
                return "";
            }
            var parts = (line ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts.Length > 0 ? parts[0] : "")
            {
                case "list":
                    return string.Join("\n", Tests.Values.OrderBy(t => t.Name).Select(t => $"{t.Name}\t{t.GetCustomAttribute<MovementTestAttribute>().name}"));
                case "test":
                    return StartTest(arg);
                case "stop":
                    if (RunningName == null) return "no test running";
                    _running.TestStop();
                    return $"stop sent to {RunningName}";
                case "agv":
                    return CallAgv(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                case "pose":
                    return Pose();
                case "quit":
                    return "bye";
                case "":
                    return "";
                default:
                    return $"unknown command '{parts[0]}' (list, test NAME, stop, agv METHOD ARGS..., pose, quit)";
            }
        }

        /// <summary>"NAME [Field=value ...]": the test's public fields are set before it runs, as the host's test panel does.</summary>
        string StartTest(string arg)
        {
            var words = arg.Split(' ');
            var fields = words.Reverse().TakeWhile(w => w.Contains('=')).Reverse().ToArray();
            string name = string.Join(" ", words.Take(words.Length - fields.Length));
            var type = Tests.Values.FirstOrDefault(t => t.Name == name || t.GetCustomAttribute<MovementTestAttribute>().name == name);
            if (type == null) return $"no test '{name}' (see list)";
            if (RunningName != null) return $"busy: {RunningName} is running (stop it first)";
            string label = $"{type.Name} ({type.GetCustomAttribute<MovementTestAttribute>().name})";
            _running = (MovementTest)Activator.CreateInstance(type);
            foreach (var kv in fields.Select(f => f.Split('=', 2)))
            {
                var field = type.GetField(kv[0]);
                if (field == null) return $"{type.Name} has no field '{kv[0]}'";
                field.SetValue(_running, Convert.ChangeType(kv[1], field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
            }
            RunningName = label;
            LastResult = null;
            _thread = new Thread(() =>
            {
                string result;
                try
                {
                    _running.Test();
                    result = $"finished {label}";
                }
                catch (Exception ex) { result = $"failed {label}: {ex.GetType().Name}: {ex.Message}"; }
                LastResult = result;
                RunningName = null;
                Out?.Invoke(result);
            }) { IsBackground = true, Name = "MovementTest" };
            _thread.Start();
            return $"started {label}";
        }

        /// <summary>Calls the AGV's public method by name; the words convert to its parameter types (a params array takes the rest).</summary>
        string CallAgv(string[] words)
        {
            if (words.Length == 0) return "usage: agv METHOD ARGS...";
            var method = typeof(AGV).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == words[0] && m.DeclaringType != typeof(object));
            if (method == null) return $"no AGV method '{words[0]}'";
            var ps = method.GetParameters();
            var args = new object[ps.Length];
            int n = words.Length - 1;
            bool hasParams = ps.Length > 0 && ps[^1].IsDefined(typeof(ParamArrayAttribute));
            int required = ps.Count(p => !p.IsOptional) - (hasParams ? 1 : 0);
            if (n < required || (!hasParams && n > ps.Length))
                return $"AGV.{method.Name} takes {string.Join(", ", ps.Select(p => $"{p.ParameterType.Name} {p.Name}"))}: {n} given";
            try
            {
                for (int i = 0; i < ps.Length; i++)
                {
                    if (hasParams && i == ps.Length - 1)
                    {
                        var type = ps[i].ParameterType.GetElementType();
                        var rest = Array.CreateInstance(type, Math.Max(0, n - i));
                        for (int k = 0; k < rest.Length; k++) rest.SetValue(Convert.ChangeType(words[1 + i + k], type, CultureInfo.InvariantCulture), k);
                        args[i] = rest;
                    }
                    else args[i] = i < n ? Convert.ChangeType(words[1 + i], ps[i].ParameterType, CultureInfo.InvariantCulture) : ps[i].DefaultValue;
                }
            }
            catch (FormatException ex) { return $"AGV.{method.Name}: {ex.Message}"; }
            Agv ??= new AGV();
            try
            {
                var result = method.Invoke(Agv, args);
                return method.ReturnType == typeof(void) ? $"done AGV.{method.Name}" : $"AGV.{method.Name} -> {result}";
            }
            catch (TargetInvocationException ex) { return $"failed AGV.{method.Name}: {ex.InnerException?.GetType().Name}: {ex.InnerException?.Message}"; }
        }

        /// <summary>Waits for the running test to end; false on timeout.</summary>
        public bool WaitTest(int timeoutMs) => _thread == null || _thread.Join(timeoutMs);

        string Pose()
        {
            var l = DetourInterface.getCartLocation();
            var p = Pilot;
            var sb = new StringBuilder();
            sb.Append($"pose x={l.x:F1} y={l.y:F1} th={l.th:F2}\n");
            sb.Append($"odometry LFL={p.LFLActualPos:F1} LFR={p.LFRActualPos:F1} RFL={p.RFLActualPos:F1} RFR={p.RFRActualPos:F1} " +
                      $"LRL={p.LRLActualPos:F1} LRR={p.LRRActualPos:F1} RRL={p.RRLActualPos:F1} RRR={p.RRRActualPos:F1}\n");
            sb.Append("steer " + string.Join(" ", Cart.Chassis.GetSteerWheels().Select(w => $"({w.Position.X:F0},{w.Position.Y:F0}):{w.ReadAngle():F1}")));
            sb.Append($"\nwheels enabled={p.WheelAbleState} arms L={p.ActualPosLeftArm:F1} R={p.ActualPosRightArm:F1}");
            return sb.ToString();
        }
    }
}
