/*
 * Reads and writes server variables through get, set and unset commands, prefixing each variable
 * name with a namespace that a subclass provides. VariableAccessBase maps the C# type argument to
 * the server's type tag, sends the command and converts the reply. MilaRoVariables binds it to the
 * milaro namespace and exposes typed properties. It stores flags as the integers 1 and 0 and
 * supplies defaults for two variables.
 */
using System;
using System.Collections.Generic;

namespace MilaRo {
    public sealed class MilaRoVariables : VariableAccessBase {
        protected override string VariableNamespace  {
            get {
                return "milaro";
            }
        }

        /// <summary>
        /// Used only when the get reply carries a Warning-List-Size header of 1. conn-timeout then
        /// reads 0, scheduler-autosave 120, and every other name default(T).
        /// </summary>
        protected override T GetDefaultValue<T>(string name) {
            switch (name) {
                case "conn-timeout":
                    return (T)Convert.ChangeType(0, typeof(T));
                case "scheduler-autosave":
                    return (T)Convert.ChangeType(2 * 60, typeof(T));
                default:
                    return default(T);
            }
        }

        /// <summary>
        /// Any nonzero stored integer reads as true; the setter writes 1 or 0.
        /// </summary>
        public bool PersistStatistics  {
            get  {
                return GetValue<int>("persist-statistics") != 0;
            }

            set {
                SetValue<int>("persist-statistics", value ? 1 : 0);
            }
        }

        public string PluginDirectory  {
            get {
                return GetValue<string>("plugin-dir");
            }

            set  {
                SetValue<string>("plugin-dir", value);
            }
        }

        public int ConnectionTimeout  {
            get {
                return GetValue<int>("conn-timeout");
            }

            set  {
                SetValue<int>("conn-timeout", value);
            }
        }

        public int SchedulerAutoSave {
            get {
                return GetValue<int>("scheduler-autosave");
            }

            set {
                SetValue<int>("scheduler-autosave", value);
            }
        }

        public bool BlackboardAutoSave {
            get {
                return GetValue<int>("blackboard-autosave") != 0;
            }

            set {
                SetValue<int>("blackboard-autosave", value ? 1 : 0);
            }
        }

        public bool BlackboardSaveOnExit {
            get {
                return GetValue<int>("blackboard-save-on-exit") != 0;
            }

            set {
                SetValue<int>("blackboard-save-on-exit", value ? 1 : 0);
            }
        }
    }

    public abstract class VariableAccessBase : MilaRoObjectBase {
        protected abstract string VariableNamespace {
            get;
        }

        public void Unset(string name) {
            // With a null namespace the name goes out bare, as in "unset foo"; with milaro it
            // becomes "unset milaro:foo".
            SendServerRequest(string.Format("unset {0}{1}", VariableNamespace != null ? VariableNamespace + ":" : "", name));
        }

        /// <summary>
        /// Sends the value unquoted.
        /// </summary>
        public void SetValue<T>(string name, T value) {
            SetValue(name, value, false);
        }

        /// <summary>
        /// Builds "set &lt;type&gt;/&lt;namespace&gt;:&lt;name&gt; &lt;value&gt;", e.g.
        /// SetValue("conn-timeout", 30) in namespace milaro sends "set
        /// i/milaro:conn-timeout 30".
        /// </summary>
        public void SetValue<T>(string name, T value, bool quoted) {
            // bool, DateTime and any other unlisted type fall through to the integer tag i.
            string varType = "";
            switch (Type.GetTypeCode(typeof(T))) {
                case TypeCode.Char:
                case TypeCode.String:
                case TypeCode.Object:
                    varType = "s";
                    break;
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    varType = "f";
                    break;
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                default:
                    varType = "i";
                    break;
            }

            // A null value or an empty string unsets the variable instead of setting it, so
            // SetValue("plugin-dir", "") sends "unset milaro:plugin-dir".
            if (value == null || (value is string && (string)Convert.ChangeType(value, typeof(string)) == "")) {
                Unset(name);
                return;
            }

            string varModifier = varType;
            if (varModifier != "") {
                varModifier += "/";
            }

            varModifier += VariableNamespace;
            if (VariableNamespace != null && VariableNamespace != "") {
                varModifier += ":";
            }

            // Quoting applies only to the string tag and wraps the text in double quotes, as in
            // set s/milaro:plugin-dir "p".
            if (quoted && varType == "s") {
                varModifier += name + " " + Quote(value.ToString());
            } else {
                varModifier += name + " " + value.ToString();
            }
            SendServerRequest("set " + varModifier);
        }

        public T GetValue<T>(string name) {
            return GetValue<T>(name, false);
        }

        /// <summary>
        /// Sends get and reads the reply. A Warning-List-Size header of 1 yields GetDefaultValue; a
        /// type attribute that is missing or differs from the expected one yields default(T);
        /// otherwise the root's text is converted. For example, GetValue&lt;int&gt;("conn-timeout")
        /// returns 30 for type integer with text 30, and 0 for type string.
        /// </summary>
        public T GetValue<T>(string name, bool quoted) {
            string typeString = "";
            switch (Type.GetTypeCode(typeof(T))) {
                case TypeCode.Char:
                case TypeCode.String:
                case TypeCode.Object:
                    typeString = "string";
                    break;
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    typeString = "float";
                    break;
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                default:
                    typeString = "integer";
                    break;
            }

            string varName = VariableNamespace;
            if (varName != null && varName != "") {
                varName += ":";
            }
            varName += name;

            ResponseMessage response = SendServerRequest("get " + varName);

            // With no response, as when the request was only queued, the method ends in the
            // exception below.
            if (response != null) {
                if (response.Header.GetHeaderInfo("Warning-List-Size") == "1") {
                    return GetDefaultValue<T>(name);
                } else if (response.Document.DocumentElement.Attributes["type"] == null || response.Document.DocumentElement.Attributes["type"].Value != typeString) {
                    return default(T);
                }

                try {
                    string rawValue = response.Document.DocumentElement.InnerText;
                    if (quoted && typeString == "string") {
                        rawValue = Unquote(rawValue);
                    }
                    return (T)Convert.ChangeType(rawValue, typeof(T));
                } catch {
                    return default(T);
                }
            }

            throw new InvalidOperationException("Not attached to server.");
        }

        protected virtual T GetDefaultValue<T>(string name) {
            return default(T);
        }

        /// <summary>
        /// Strips one pair of surrounding quotes, so "abc" becomes abc. Text that lacks a quote at
        /// either end is returned unchanged.
        /// </summary>
        private string Unquote(string value) {
            if (value != null && value != "" && value.Substring(0, 1) == "\"" && value.Substring(value.Length - 1, 1) == "\"") {
                return value.Substring(1, value.Length - 2);
            }
            return value;
        }

        private string Quote(string value) {
            return "\"" + value + "\"";
        }
    }
}
