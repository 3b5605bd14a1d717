// Stand-in for deVoid.Utils.Signals / ISignal (deVoid Signals): one shared instance per signal type.
using System;
using System.Collections.Generic;

namespace deVoid.Utils
{
    public interface ISignal
    {
    }

    public static partial class Signals
    {
        private static readonly Dictionary<Type, ISignal> signals = new Dictionary<Type, ISignal>();

        public static SType Get<SType>() where SType : ISignal, new()
        {
            lock (signals)
            {
                if (!signals.TryGetValue(typeof(SType), out ISignal signal))
                {
                    signal = new SType();
                    signals.Add(typeof(SType), signal);
                }
                return (SType)signal;
            }
        }

        // Drops every signal instance (and so every listener); tests call it to start clean.
        public static void Clear()
        {
            lock (signals)
            {
                signals.Clear();
            }
        }
    }
}
