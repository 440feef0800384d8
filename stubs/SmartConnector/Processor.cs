// Stand-in for the processor side of Schneider Electric's SmartConnector host, which loads and runs processors.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using SxL.Common;

namespace Mongoose.Process
{
    public enum PromptSeverity
    {
        MayNotContinue
    }

    public class Prompt
    {
        public string Message { get; set; }
        public PromptSeverity Severity { get; set; }
    }

    public abstract class Processor : IDisposable
    {
        /// <summary>Handed in by the host; cancelled to stop a run.</summary>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>Runs the processor when its settings are valid, else returns one prompt for each invalid setting.</summary>
        public IEnumerable<Prompt> Execute()
        {
            var results = new List<ValidationResult>();
            if (!Validator.TryValidateObject(this, new ValidationContext(this), results, true))
            {
                return results.Select(x => new Prompt { Message = x.ErrorMessage, Severity = PromptSeverity.MayNotContinue }).ToList();
            }
            return Execute_Subclass();
        }

        protected abstract IEnumerable<Prompt> Execute_Subclass();

        protected void CheckCancellationToken()
        {
            CancellationToken.ThrowIfCancellationRequested();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace Mongoose.Common
{
    public static class Logger
    {
        public static void LogError(LogCategory category, Exception exception) => Console.WriteLine($"ERROR {category}: {exception.Message}");
        public static void LogTrace(LogCategory category, string message) => Console.WriteLine($"TRACE {category}: {message}");
        public static void LogTrace(string message) => Console.WriteLine($"TRACE: {message}");
    }
}

namespace Mongoose.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>Marks a setting the host keeps encrypted.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class EncryptedStringAttribute : Attribute
    {
    }
}

namespace SxL.Common
{
    public enum LogCategory
    {
        Processor
    }
}
