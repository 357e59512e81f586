/*
 * Exposes an ErrorType code and a message without needing the concrete exception type.
 */
using System;

namespace RENVITIX.Common
{
    public interface IDUSException
    {
        ErrorType ErrorType { get; }

        String Message { get; }
    }
}
