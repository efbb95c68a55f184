// The host's part, played through stubs/Crm: applies each step of a scenario file and, when the
// step names a plug-in, runs it as Dynamics CRM would after that create or update.
using System;
using System.Globalization;
using System.IO;
using Crm;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json.Linq;

namespace PluginHost
{
    public static class Program
    {
        /// <summary>
        /// Used both as the user of the organization service and as the initiating user of every
        /// plug-in context, so plug-ins and the service see one caller.
        /// </summary>
        private static readonly Guid CallingUser = new Guid("00000000-0000-0000-0000-0000000000aa");

        public static int Main(string[] args)
        {
            // Exit code 2 marks a wrong argument count; any finished run returns 0, even when
            // plug-ins failed, because their exceptions are printed and not rethrown.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PluginHost.exe SCENARIO.json");
                return 2;
            }
            var service = new OrganizationService(CallingUser);
            // The scenario is a JSON array of step objects; an element that is not an object fails
            // the JObject cast and ends the run with an exception.
            foreach (JObject step in JArray.Parse(File.ReadAllText(args[0])))
            {
                string message = (string)step["message"];
                // A step without an id gets Guid.Empty; for a Create, the id the service returns
                // replaces it before the plug-in runs.
                var entity = new Entity((string)step["entity"], step["id"] == null ? Guid.Empty : (Guid)step["id"]);
                foreach (JProperty attribute in ((JObject)step["attributes"] ?? new JObject()).Properties())
                {
                    entity[attribute.Name] = Value(attribute.Value);
                }
                // Any message other than Create, misspelt or not, is sent as an Update.
                if (message == "Create")
                {
                    entity.Id = service.Create(entity);
                }
                else
                {
                    service.Update(entity);
                }
                string plugin = (string)step["plugin"];
                if (plugin != null)
                {
                    Console.WriteLine("run " + plugin + " on " + message + " of " + entity.LogicalName);
                    try
                    {
                        // The type is looked up by name in the plug-in assembly. An unknown name
                        // throws, as does a type without a parameterless constructor or one that
                        // is not an IPlugin. The catch below prints the error and goes on with the
                        // next step.
                        var instance = (IPlugin)Activator.CreateInstance(typeof(CreditCardProcessing_Plugin.StringCipher).Assembly.GetType("CreditCardProcessing_Plugin." + plugin, true));
                        instance.Execute(new ServiceProvider(service, new PluginContext(CallingUser, message, entity)));
                        Console.WriteLine("ok");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error: " + e.Message);
                    }
                }
            }
            foreach (Entity record in service.Records)
            {
                Console.WriteLine();
                Console.WriteLine(record.LogicalName + " " + record.Id);
                foreach (var attribute in record.Attributes)
                {
                    Console.WriteLine("  " + attribute.Key + " = " + Text(attribute.Value));
                }
            }
            return 0;
        }

        private static object Value(JToken token)
        {
            var value = token as JObject;
            if (value == null)
            {
                // JSON integers become int rather than the long that JValue.Value would give;
                // strings, booleans, floats and null pass through as parsed.
                return token.Type == JTokenType.Integer ? (object)(int)token : ((JValue)token).Value;
            }
            // Checked in this order, so an object with both option and money keys becomes an
            // OptionSetValue; any other object is read as a reference that needs ref and id.
            if (value["option"] != null) return new OptionSetValue((int)value["option"]);
            if (value["money"] != null) return new Money((decimal)value["money"]);
            return new EntityReference((string)value["ref"], (Guid)value["id"]) { Name = (string)value["name"] };
        }

        private static string Text(object value)
        {
            // Formats with the invariant culture, so Money 12.5 prints as 12.5 whatever the
            // locale; a reference prints as its logical name, a colon and its id.
            if (value is OptionSetValue) return ((OptionSetValue)value).Value.ToString(CultureInfo.InvariantCulture);
            if (value is Money) return ((Money)value).Value.ToString(CultureInfo.InvariantCulture);
            if (value is EntityReference) return ((EntityReference)value).LogicalName + ":" + ((EntityReference)value).Id;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
