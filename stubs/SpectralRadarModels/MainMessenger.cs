// Stand-in for the device models library's status messenger: keyed messages shown in the main window.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SpectralRadarModels
{
    public static class MainMessenger
    {
        private static readonly Dictionary<string, string> messages = new Dictionary<string, string>();

        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

        /// <summary>
        /// All current messages, one per line.
        /// </summary>
        public static string Text
        {
            get
            {
                lock (messages)
                {
                    return String.Join("\n", messages.Values);
                }
            }
        }

        /// <summary>
        /// Adds the message, or replaces the one under the same key.
        /// </summary>
        public static void Add(string key, string message)
        {
            lock (messages)
            {
                string old;
                if (messages.TryGetValue(key, out old) && old == message)
                {
                    return;
                }
                messages[key] = message;
            }
            Console.WriteLine(message);
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs("Text"));
        }

        public static void Remove(string key)
        {
            bool removed;
            lock (messages)
            {
                removed = messages.Remove(key);
            }
            if (removed)
            {
                StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs("Text"));
            }
        }
    }
}
