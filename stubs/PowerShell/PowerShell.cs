/*
 * Stand-in for System.Management.Automation (Windows PowerShell's hosting API), which no registry
 * serves for net48. It holds only what Program calls and hands the scripts to real PowerShell: each
 * runspace is one pwsh child running StandInHost.ps1 (see Runspace). As in PowerShell itself, the
 * scripts added with AddScript stay after Invoke, so each Invoke runs the whole pipeline again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    public enum RunspaceMode
    {
        CurrentRunspace,
        NewRunspace
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly List<string> _scripts = new List<string>();

        public Runspace Runspace { get; private set; }

        public PSDataStreams Streams { get; private set; }

        public bool HadErrors { get; private set; }

        private PowerShell()
        {
            Runspace = new Runspace();
            Streams = new PSDataStreams();
        }

        public static PowerShell Create(RunspaceMode runspace)
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            _scripts.Add(script);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var reply = Runspace.Invoke(_scripts);
            foreach (var error in reply["Errors"])
                Streams.Error.Add(new ErrorRecord((string)error));
            HadErrors = (bool)reply["HadErrors"];
            return new Collection<PSObject>(reply["Output"].Select(o => o.Type == JTokenType.Null ? null : new PSObject(
                (string)o["Text"],
                o["Properties"].Select(p => new PSPropertyInfo((string)p["Name"], p["Value"] is JValue ? ((JValue)p["Value"]).Value : p["Value"])))).ToList());
        }

        public void Dispose()
        {
            Runspace.Dispose();
        }
    }

    public class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; private set; }

        public PSDataStreams()
        {
            Error = new PSDataCollection<ErrorRecord>();
        }

        public void ClearStreams()
        {
            Error.Clear();
        }
    }

    public class PSDataCollection<T> : Collection<T>
    {
    }

    public class ErrorRecord
    {
        private readonly string _message;

        public ErrorRecord(string message)
        {
            _message = message;
        }

        public override string ToString()
        {
            return _message;
        }
    }

    /// <summary>
    /// An output object: its properties carry strings, numbers, booleans and nulls as such, and a nested
    /// object as {"CliXml": "..."}, the way a remote session's nested objects come back.
    /// </summary>
    public class PSObject
    {
        private readonly string _text;

        public IEnumerable<PSPropertyInfo> Properties { get; private set; }

        public PSObject(string text, IEnumerable<PSPropertyInfo> properties)
        {
            _text = text;
            Properties = properties.ToList();
        }

        public override string ToString()
        {
            return _text;
        }
    }

    public class PSPropertyInfo
    {
        public string Name { get; private set; }

        public object Value { get; private set; }

        public PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}

namespace System.Management.Automation.Language
{
    public static class CodeGeneration
    {
        /// <summary>Doubles each kind of single quote, so the text can stand inside '...'.</summary>
        public static string EscapeSingleQuotedStringContent(string value)
        {
            var quotes = "'\u2018\u2019\u201A\u201B";
            return string.Concat(value.Select(c => quotes.IndexOf(c) >= 0 ? new string(c, 2) : c.ToString()));
        }
    }
}
