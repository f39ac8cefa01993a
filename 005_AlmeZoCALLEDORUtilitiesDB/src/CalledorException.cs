using System;

namespace AlmeZo.CALLEDOR
{
    /// <summary>
    /// Base of the product's own exceptions (DbAccessException derives from it).
    /// </summary>
    public class CalledorException : Exception
    {
        public CalledorException(string message) : base(message) { }

        public CalledorException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace AlmeZo.CALLEDOR.Utilities
{
    /// <summary>
    /// Raised by the utility library (MenuBuilderException derives from it).
    /// </summary>
    public class UtilityException : CalledorException
    {
        public UtilityException(string message) : base(message) { }

        public UtilityException(string message, Exception inner) : base(message, inner) { }
    }
}
