// Stand-in for Windows Workflow Foundation, which .NET 10 lacks: what src/ calls, and a host.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Activities
{
    /// <summary>
    /// An activity whose work is the code of its Execute method.
    /// </summary>
    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    /// <summary>
    /// What a running activity sees: the host's extensions and its arguments.
    /// </summary>
    public class ActivityContext
    {
        internal List<object> Extensions;
        internal IDictionary<string, object> Inputs;
        internal Dictionary<string, object> Outputs = new Dictionary<string, object>();

        public T GetExtension<T>() where T : class
        {
            return Extensions.OfType<T>().FirstOrDefault();
        }
    }

    /// <summary>
    /// The context handed to CodeActivity.Execute.
    /// </summary>
    public sealed class CodeActivityContext : ActivityContext
    {
    }

    /// <summary>
    /// An argument, known by its property's name.
    /// </summary>
    public abstract class Argument
    {
        internal string Name;
    }

    /// <summary>
    /// A value flowing into an activity.
    /// </summary>
    public sealed class InArgument<T> : Argument
    {
        public T Get(ActivityContext context)
        {
            return context.Inputs.TryGetValue(Name, out object value) ? (T)value : default(T);
        }
    }

    /// <summary>
    /// A value flowing out of an activity.
    /// </summary>
    public sealed class OutArgument<T> : Argument
    {
        public void Set(ActivityContext context, T value)
        {
            context.Outputs[Name] = value;
        }
    }

    /// <summary>
    /// Marks an input that the host must be given.
    /// </summary>
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    /// <summary>
    /// Runs one activity with the given inputs and extensions, and returns its outputs.
    /// </summary>
    public class WorkflowInvoker
    {
        private readonly CodeActivity workflow;

        public WorkflowInvoker(CodeActivity workflow)
        {
            this.workflow = workflow;
        }

        public List<object> Extensions { get; } = new List<object>();

        public IDictionary<string, object> Invoke(IDictionary<string, object> inputs)
        {
            foreach (PropertyInfo property in workflow.GetType().GetProperties().Where(property => property.PropertyType.IsSubclassOf(typeof(Argument))))
            {
                Argument argument = (Argument)Activator.CreateInstance(property.PropertyType);
                argument.Name = property.Name;
                property.SetValue(workflow, argument);
            }
            CodeActivityContext context = new CodeActivityContext() { Extensions = Extensions, Inputs = inputs };
            workflow.Run(context);
            return context.Outputs;
        }
    }
}
