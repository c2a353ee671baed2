/*
 * Writes the plug-in's messages to the host log, each tagged with the logger's name, the calling
 * method and, for order messages, the order id.
 */
using System;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.IxteTra.Logger
{
    public class PluginLogger
    {
        /// <summary>
        /// Set once at construction and put in front of every message, with ".method" appended when
        /// a method name is given.
        /// </summary>
        private readonly string _name;

        public PluginLogger(string name)
        {
            _name = name;
        }

        public void Info(string message, string method = null)
        {
            // Nothing is written while PluginContext.Log is null. Example: name Ixvinex with
            // method Payment gives "[Ixvinex.Payment] message".
            PluginContext.Log?.Info($"[{_name}{(method == null ? "" : "." + method)}] {message}");
        }

        public void Error(string message, Exception ex, string method = null)
        {
            // The exception is appended through its ToString, so its type, message and stack trace
            // all go into the one line.
            PluginContext.Log?.Error($"[{_name}{(method == null ? "" : "." + method)}] {message}: {ex}");
        }

        public void InfoOrder(string message, Guid? orderId, string method = null)
        {
            // A null orderId interpolates as empty text, giving "Order : message" rather than an
            // error.
            Info($"Order {orderId}: {message}", method);
        }

        public void InfoOrder(string message, IOrder order, string method = null)
        {
            // A null order passes a null id on instead of throwing.
            InfoOrder(message, order?.Id, method);
        }

        public void ErrorOrder(string message, Guid? orderId, Exception ex, string method = null)
        {
            Error($"Order {orderId}: {message}", ex, method);
        }

        public void ErrorOrder(string message, IOrder order, Exception ex, string method = null)
        {
            ErrorOrder(message, order?.Id, ex, method);
        }
    }
}
