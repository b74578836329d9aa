/*
 * Exception type that carries only a message string.
 */
using System;

namespace Business.Logic
{
    public class GogTasksException : Exception
    {
        public GogTasksException(string message)
            : base(message)
        {

        }
    }
}
