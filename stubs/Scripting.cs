// Stand-in for the host framework's Python host, handing on to IronPython (the real framework
// can't be had here).
using System.Collections.Generic;
using System.Linq;
using IronPython.Hosting;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace ALNEVIO.RSProduction.Framework.Scripting
{
    public interface IPythonHost
    {
        object ExecuteExpression(string script, object item);
        List<object> ExecuteExpression(string script, List<object> items);
    }

    public class PythonHost : IPythonHost
    {
        static PythonHost _current;
        readonly ScriptEngine _engine = Python.CreateEngine();

        public static PythonHost Current { get { return _current ?? (_current = new PythonHost()); } }

        /// <summary>Import script: the value of the expression, with the object bound to item.</summary>
        public object ExecuteExpression(string script, object item)
        {
            return Execute(script, new Dictionary<string, object> { { "item", item } });
        }

        /// <summary>Filter script: the list it gives, with the objects bound to items.</summary>
        public List<object> ExecuteExpression(string script, List<object> items)
        {
            return ((IEnumerable<object>)Execute(script, new Dictionary<string, object> { { "items", items } })).ToList();
        }

        /// <summary>Export script: item is the new instance, value the stored value.</summary>
        public void ExecuteExpression(string script, object item, object value)
        {
            Execute(script, new Dictionary<string, object> { { "item", item }, { "value", value } });
        }

        object Execute(string script, Dictionary<string, object> variables)
        {
            return _engine.CreateScriptSourceFromString(script, SourceCodeKind.AutoDetect).Execute(_engine.CreateScope(variables));
        }
    }
}
