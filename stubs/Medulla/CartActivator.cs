// Stand-in for the Medulla host's CartActivator framework (not available): the attributes a cart plug-in
// marks itself with, and the bases of its ladder-logic routines and its manual controller.
// The host stand-in (stubs/MedullaHost) reads the attributes and runs what they name.
using System;

namespace CartActivator
{
    // The host creates `logic` and runs its Operation every scanInterval ms.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class UseLadderLogicAttribute : Attribute
    {
        public Type logic;
        public int scanInterval;
    }

    // The host creates `manualController` and hands it the transmitter's input.
    [AttributeUsage(AttributeTargets.Class)]
    public class UseManualControllerAttribute : Attribute
    {
        public Type manualController;
    }

    // Cart -> upper controller.
    [AttributeUsage(AttributeTargets.Field)]
    public class AsLowerIOAttribute : Attribute
    {
        public string desc;
    }

    // Upper controller -> cart; timeOutReset: back to default when the upper IO times out.
    [AttributeUsage(AttributeTargets.Field)]
    public class AsUpperIOAttribute : Attribute
    {
        public string desc;
        public bool timeOutReset;
    }

    // Set before the start (host arguments FIELD=VALUE).
    [AttributeUsage(AttributeTargets.Field)]
    public class AsInitParamAttribute : Attribute
    {
        public string desc;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class IOObjectMonitorAttribute : Attribute
    {
        public string desc;
    }

    // A button: the host's `call METHOD`.
    [AttributeUsage(AttributeTargets.Method)]
    public class IOObjectUtilityAttribute : Attribute
    {
    }

    public abstract class LadderLogic<T>
    {
        public T cart;

        // iteration: the host's scan counter, one step per scan.
        public abstract void Operation(int iteration);
    }

    public abstract class ManualController<T>
    {
        public T cart;

        // The transmitter's input as the receiver last handed it over: mode switch, stick X and Y, when.
        public string Mode;
        public float X, Y;
        public DateTime InputTime = DateTime.MinValue;

        public abstract void Operation(int iteration);
    }
}
