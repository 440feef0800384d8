// Does SmartConnector's part for one run, as the host would: settings from their defaults and Name=Value arguments.
using System;
using System.ComponentModel;
using Mongoose.Ews.Server.Data;

namespace BRARETIA.GoogleCalendar.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            var processor = new CalendarEventsProcessor();
            var settings = TypeDescriptor.GetProperties(processor);
            foreach (PropertyDescriptor setting in settings)
            {
                // Puts every setting at its declared default first, so arguments only override the
                // settings they name.
                setting.ResetValue(processor);
            }
            foreach (var arg in args)
            {
                // Splits at the first '=' only, so a value may itself contain '='. For example,
                // "MaxRecords=5" sets MaxRecords from "5" through its type's converter. An
                // argument with no '=' or an unknown name throws.
                var nameValue = arg.Split('=', 2);
                var setting = settings[nameValue[0]];
                setting.SetValue(processor, setting.Converter.ConvertFromInvariantString(nameValue[1]));
            }

            var prompts = 0;
            foreach (var prompt in processor.Execute())
            {
                Console.WriteLine($"{prompt.Severity}: {prompt.Message}");
                prompts++;
            }
            // Points are listed only when Execute gave no prompts. They are read back from the
            // server named by the processor's own settings and credentials.
            if (prompts == 0)
            {
                using (var server = EwsServerDataAdapter.ConnectExisting(processor.ServerName, processor.UserName, processor.Password))
                {
                    foreach (var item in server.ValueItems)
                    {
                        Console.WriteLine($"{item.Name}: {item.Value} ({item.State})");
                    }
                }
            }
            processor.Dispose();
        }
    }
}
