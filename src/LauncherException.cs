using System;

namespace CydaVan
{
    /// <summary>A failure whose message is written for the user and shown as it is.</summary>
    internal class LauncherException : Exception
    {
        public LauncherException(string message) : base(message)
        {
        }
    }
}
