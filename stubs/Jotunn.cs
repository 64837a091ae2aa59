// Stand-in for the Jotunn library (Jotunn, Jotunn.Utils, Jotunn.Entities, Jotunn.Managers): the network attributes as
// plain declarations, and console commands handed to the game's console.
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    /// <summary>
    /// Only the members used are declared; Jotunn's enums have more levels, such as
    /// CompatibilityLevel.NotEnforced.
    /// </summary>
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }
    public enum AdminOnlyStrictness { Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) { }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new();
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new();
        public void AddConsoleCommand(ConsoleCommand command) =>
            global::Console.AddCommand(command.Name, command.IsCheat, command.Run, command.CommandOptionList);
    }
}
