/*
 * Finds command classes in the running assembly by reflection, makes one instance of each, and
 * looks them up by class name. Discovery happens once, in the constructor, so each command object
 * is shared by every lookup.
 */
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Jallavia.Breeze.Runtime.RemoteAccess;

public class CommandHandler
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private List<Command> _commands;

    public CommandHandler()
    {
        LoadCommands();
    }

    private void LoadCommands()
    {
        _commands = new List<Command>();
        foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
        {
            try
            {
                var baseType = type.BaseType;
                // Only the direct base type is compared, by substring, so subclasses of both
                // Command and CommandDelayedResult match. Other types in the namespace also match,
                // but the cast below fails for them.
                if (baseType?.FullName?.Contains("Runtime.RemoteAccess.Command") == true && !type.IsAbstract)
                {
                    try
                    {
                        // A type without a usable parameterless constructor, or one that fails the
                        // cast to Command, is skipped without any log entry.
                        _commands.Add((Command)System.Activator.CreateInstance(type));
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch (System.Exception e)
            {
                // A failure while inspecting a type is logged and rethrown, which aborts the
                // constructor.
                Logger.Error(e);
                throw;
            }
        }
    }

    public Command GetCommand(string commandName)
    {
        // Matching is exact and case-sensitive on the short class name; if two commands share a
        // name, the one listed first in the assembly wins, and an unknown name gives null.
        return _commands.FirstOrDefault(command => command.Name == commandName);
    }
}
