/*
 * Carries an exception through ErrorEventArgs plus a readable description, which InstallView shows
 * as the stage text.
 */
using System;
using System.IO;

namespace Updater
{
    public class ErrorDetailEventArgs : ErrorEventArgs
    {
        public ErrorDetailEventArgs(string description, Exception exception) : base(exception)
        {
            Description = description;
        }
        public string Description { get; set; }
    }
}
