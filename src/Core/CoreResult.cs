namespace Lanralin.Core
{
    /// <summary>
    /// An error result, known by its name.
    /// </summary>
    public class CoreError
    {
        public CoreError(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The error results of a request.
    /// </summary>
    public static class CoreResult
    {
        public static readonly CoreError InvalidParameters = new CoreError("InvalidParameters");
        public static readonly CoreError NotFound = new CoreError("NotFound");
        /// <summary>
        /// No information ('nic') for the item and field.
        /// </summary>
        public static readonly CoreError NotAvailable = new CoreError("NotAvailable");
        public static readonly CoreError CalcError = new CoreError("CalcError");

        public static bool IsCoreError(object obj)
        {
            return obj is CoreError;
        }

        /// <summary>
        /// Gets whether the result is NotAvailable, the 'no information' result.
        /// </summary>
        public static bool IsNic(object obj)
        {
            return obj == NotAvailable;
        }
    }
}
