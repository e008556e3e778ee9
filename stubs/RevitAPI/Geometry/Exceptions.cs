// Stand-in for the Revit API (not Revit's code): exception types thrown by the geometry stand-in.
using System;

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentsInconsistentException : System.ArgumentException
    {
        public ArgumentsInconsistentException() : base("The arguments are inconsistent.") { }
        public ArgumentsInconsistentException(string message) : base(message) { }
        public ArgumentsInconsistentException(string message, string paramName) : base(message, paramName) { }
    }
}
