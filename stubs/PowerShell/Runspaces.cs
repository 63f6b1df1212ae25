// Stand-in for Windows PowerShell 5.1's runspace and pipeline hosting (System.Management.Automation.Runspaces),
// used only when not building on Windows. Each command's output is the next one's input, as in PowerShell.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.PowerShell.Commands;

namespace System.Management.Automation.Runspaces
{
    public enum PipelineResultTypes { None = 0, Output = 1, Error = 2 }

    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            // The configuration is ignored and Open and Close do nothing, so a pipeline runs even
            // on a runspace that was never opened, which a real runspace refuses.
            return new Runspace();
        }
    }

    public class Runspace
    {
        public void Open() { }

        public void Close() { }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }
    }

    public class CommandParameter
    {
        public string Name { get; }
        public object Value { get; }

        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name)
        {
            Add(new CommandParameter(name, null));
        }

        public void Add(string name, object value)
        {
            Add(new CommandParameter(name, value));
        }
    }

    public class Command
    {
        public string CommandText { get; }
        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
        internal bool ErrorsToOutput;

        public Command(string command)
        {
            CommandText = command;
        }

        public void MergeMyResults(PipelineResultTypes myResult, PipelineResultTypes toResult)
        {
            ErrorsToOutput = myResult == PipelineResultTypes.Error && toResult == PipelineResultTypes.Output;
        }
    }

    public class PipelineReader<T>
    {
        private readonly Queue<T> items = new Queue<T>();

        internal void Write(T item)
        {
            items.Enqueue(item);
        }

        public bool EndOfPipeline
        {
            get { return items.Count == 0; }
        }

        public T Read()
        {
            return items.Count == 0 ? default(T) : items.Dequeue();
        }
    }

    public class Pipeline
    {
        public Collection<Command> Commands { get; } = new Collection<Command>();
        public PipelineReader<object> Error { get; } = new PipelineReader<object>();
        public bool HadErrors { get; private set; }

        public Collection<PSObject> Invoke()
        {
            Collection<ErrorRecord> errors = new Collection<ErrorRecord>();
            Collection<PSObject> output = Run(Commands, errors);
            foreach (ErrorRecord error in errors)
            {
                Error.Write(new PSObject(error));
            }
            HadErrors = errors.Count > 0;
            return output;
        }

        internal static Collection<PSObject> Run(IEnumerable<Command> commands, Collection<ErrorRecord> errors)
        {
            List<object> input = new List<object>();
            foreach (Command command in commands)
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (CommandParameter parameter in command.Parameters)
                {
                    parameters[parameter.Name.TrimStart('-')] = parameter.Value ?? true;
                }
                List<object> output = new List<object>();
                List<ErrorRecord> commandErrors = new List<ErrorRecord>();
                // Each command runs once with the whole previous output as its input and still
                // runs after an earlier command failed; real PowerShell streams objects one by one
                // and stops on a terminating error.
                ClientCmdlets.Invoke(command.CommandText, parameters, input, output, commandErrors);
                foreach (ErrorRecord error in commandErrors)
                {
                    if (command.ErrorsToOutput) output.Add(error); else errors.Add(error);
                }
                input = output;
            }
            Collection<PSObject> results = new Collection<PSObject>();
            foreach (object item in input)
            {
                results.Add(item as PSObject ?? new PSObject(item));
            }
            return results;
        }
    }
}
