/*
 * Holds the details for one server connection, namely the address, user name, password and secure
 * flag, together with a client handler object that callers assign.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Windows;
using Converter;

namespace Converter
{
    public class ServerConnection
    {
        public ClCHand.wrapper.SeClientConnectionHandler client
        {
            get;
            set;

        }
        public string server { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public bool secure { get; set; }
    }
}
