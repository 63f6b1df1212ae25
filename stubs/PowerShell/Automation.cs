// Stand-in for Windows PowerShell 5.1's hosting API (System.Management.Automation), used only when not
// building on Windows. Only the members that PullApps calls; the commands run in
// Microsoft.PowerShell.Commands.ClientCmdlets against a client-state folder.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Reflection;

namespace System.Management.Automation
{
    public class PSObject
    {
        private const BindingFlags Lookup = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;

        public object BaseObject { get; }

        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public PSMemberInfoCollection<PSMemberInfo> Members
        {
            // Looks up only the public instance properties, then methods, of the wrapped object by
            // reflection, ignoring case; a real PSObject also exposes note, script and adapted
            // members.
            get { return new PSMemberInfoCollection<PSMemberInfo>(name => (PSMemberInfo)FindProperty(name) ?? FindMethod(name)); }
        }

        public PSMemberInfoCollection<PSMethodInfo> Methods
        {
            get { return new PSMemberInfoCollection<PSMethodInfo>(FindMethod); }
        }

        private PSPropertyInfo FindProperty(string name)
        {
            PropertyInfo property = BaseObject.GetType().GetProperty(name, Lookup);
            return property == null ? null : new PSPropertyInfo(name, () => property.GetValue(BaseObject));
        }

        private PSMethodInfo FindMethod(string name)
        {
            MethodInfo method = BaseObject.GetType().GetMethod(name, Lookup);
            return method == null ? null : new PSMethodInfo(name, args => method.Invoke(BaseObject, args));
        }

        public override string ToString()
        {
            return BaseObject.ToString();
        }
    }

    public class PSMemberInfoCollection<T> where T : PSMemberInfo
    {
        private readonly Func<string, T> find;

        internal PSMemberInfoCollection(Func<string, T> find)
        {
            this.find = find;
        }

        public T this[string name]
        {
            get { return find(name); }
        }
    }

    public abstract class PSMemberInfo
    {
        public string Name { get; }
        public abstract object Value { get; }

        protected PSMemberInfo(string name)
        {
            Name = name;
        }
    }

    public class PSPropertyInfo : PSMemberInfo
    {
        private readonly Func<object> getter;

        internal PSPropertyInfo(string name, Func<object> getter) : base(name)
        {
            this.getter = getter;
        }

        public override object Value
        {
            get { return getter(); }
        }
    }

    public class PSMethodInfo : PSMemberInfo
    {
        private readonly Func<object[], object> invoker;

        internal PSMethodInfo(string name, Func<object[], object> invoker) : base(name)
        {
            this.invoker = invoker;
        }

        public override object Value
        {
            get { return this; }
        }

        public object Invoke(params object[] arguments)
        {
            return invoker(arguments);
        }
    }

    public class ErrorRecord
    {
        public Exception Exception { get; }

        public ErrorRecord(Exception exception)
        {
            Exception = exception;
        }

        public override string ToString()
        {
            return Exception.Message;
        }
    }

    public class PSDataStreams
    {
        public Collection<ErrorRecord> Error { get; } = new Collection<ErrorRecord>();
    }

    public class PowerShell
    {
        private readonly List<Command> commands = new List<Command>();

        public bool HadErrors { get; private set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddCommand(string cmdlet)
        {
            commands.Add(new Command(cmdlet));
            return this;
        }

        public PowerShell AddParameter(string parameterName)
        {
            commands[commands.Count - 1].Parameters.Add(parameterName);
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            commands[commands.Count - 1].Parameters.Add(parameterName, value);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            Collection<PSObject> output = Pipeline.Run(commands, Streams.Error);
            HadErrors = Streams.Error.Count > 0;
            return output;
        }
    }
}

namespace System.Management.Automation
{
    public class ItemNotFoundException : Exception
    {
        public ItemNotFoundException(string message) : base(message) { }
    }

    public class CommandNotFoundException : Exception
    {
        public CommandNotFoundException(string message) : base(message) { }
    }
}
