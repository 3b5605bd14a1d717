using System;
using System.IO;
using deVoid.Utils;
using UnityEngine;
using Valvator.Player;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valvator.Tests
{
    // Each test starts from a fresh engine: no objects, no scenes, no signal listeners, an empty data root.
    public abstract class GameTest : IDisposable
    {
        protected readonly string DataRoot;

        protected GameTest()
        {
            EngineLoop.Reset();
            Signals.Clear();
            DataRoot = Path.Combine(Path.GetTempPath(), "valvator-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("VALVATOR_DATA_ROOT", DataRoot);
            Environment.SetEnvironmentVariable("VALVATOR_HEADLESS", null);
            Table.Install();
            EngineLoop.Install();
        }

        public virtual void Dispose()
        {
            EngineLoop.Reset();
            Signals.Clear();
            if (Directory.Exists(DataRoot))
            {
                Directory.Delete(DataRoot, true);
            }
        }

        protected static void Frames(int count = 1) => EngineLoop.Step(count);
    }
}
