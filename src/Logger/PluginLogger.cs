/*
 * Formats plugin log entries and hands them to PluginContext.Log at Info, Warn or Error level,
 * each prefixed with "[className:caller]", where className is fixed per instance and the compiler
 * fills in caller from the calling member. Overloads taking an IOrder, IKitchenOrder, Guid or
 * Guid? append a short order tag built by the private Build* helpers, which shorten ids through
 * ToTrimString. The exception-less Warn and Error order overloads forward to their
 * exception-taking twins with null, passing caller on explicitly. Warn folds exception text into
 * the message, while Error hands the exception to the log separately.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.VeldeDex.Extensions;
using System;
using System.Runtime.CompilerServices;

namespace Brarovo.Front.Api.VeldeDex.Logger
{
    public class PluginLogger
    {
        /// <summary>
        /// Name given at construction; it forms the first half of every entry's prefix, such as
        /// "[CredentialsHelper:GetCredentialsByCurrentUser]".
        /// </summary>
        private readonly string _className;

        public PluginLogger(string className)
        {
            _className = className;
        }
        public void Info(string message, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {message}");
        }

		/// <summary>
		/// Appends an id-only tag, for example "Saved (O-1a2b..9f0e)", since no order number is
		/// available from a bare Guid.
		/// </summary>
		public void InfoOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
		{
			PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
		}

		/// <summary>
		/// A null id logs the message without any tag.
		/// </summary>
		public void InfoOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
		{
			PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
		}

		/// <summary>
		/// A null order logs the message unchanged; otherwise the tag carries both the order number
		/// and the shortened id.
		/// </summary>
		public void InfoOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

		/// <summary>
		/// With an empty message and no order the helper returns "", so the entry holds only the
		/// prefix, which records that the caller was reached.
		/// </summary>
		public void InfoCallerOnly([CallerMemberName] string caller = "")
		{
			PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("")}");
		}

		/// <summary>
		/// The empty message makes the helper return the bare tag, giving entries like "[X:Close] O
		/// #12-1a2b..9f0e", or only the prefix if the order is null.
		/// </summary>
		public void InfoOrderCallerOnly(IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", order)}");
        }

        /// <summary>
        /// Logs only the caller and an "O-" tag for the given id.
        /// </summary>
        public void InfoOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId("", orderId)}");
        }

        /// <summary>
        /// Same as the order variant but tags kitchen orders with "KO" so they can be told apart
        /// from ordinary orders.
        /// </summary>
        public void InfoKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
        }

        public void InfoKOrderCallerOnly(IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder("", order)}");
        }

        /// <summary>
        /// A bare kitchen order id is tagged "KO-" followed by the shortened id, without a number.
        /// </summary>
        public void InfoKOrderId(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
        }

        /// <summary>
        /// Logs only the caller and a "KO-" tag for the given kitchen order id.
        /// </summary>
        public void InfoKOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId("", orderId)}");
        }

        /// <summary>
        /// The exception is flattened into the same line through ToString, so its type, message and
        /// stack trace become part of the warning text.
        /// </summary>
        public void Warn(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {message}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }

        /// <summary>
        /// Caller is passed on explicitly; if omitted, the compiler would record "WarnOrder" itself
        /// as the caller instead of the original member.
        /// </summary>
        public void WarnOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, order, null, caller);
        }

        public void WarnOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }

        public void WarnOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }

        public void WarnKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, order, null, caller);
        }

        public void WarnKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// Four arguments match only this overload, so the short forms above land here with a null
        /// exception and no trailing ". Ex:" text.
        /// </summary>
        public void WarnOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }

        public void WarnOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }

        public void WarnOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }

        public void WarnKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }

        public void WarnKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}{(ex == null ? "" : ". Ex: " + ex.ToString())}");
        }

        /// <summary>
        /// Unlike Warn, the exception goes to the log as a separate argument, and the null check
        /// picks the log call without one.
        /// </summary>
        public void Error(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {message}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {message}", ex);
        }

        /// <summary>
        /// Forwards with a null exception and the original caller name, like the Warn shortcuts.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, order, null, caller);
        }

        public void ErrorKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, order, null, caller);
        }

        public void ErrorOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }

        public void ErrorOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }

        public void ErrorKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// The tagged text is built the same way in both branches; only whether the exception is
        /// passed differs.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}", ex);
        }

        public void ErrorOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
        }

        public void ErrorKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}", ex);
        }

        /// <summary>
        /// Kitchen id errors use the "KO-" tag and the same null-exception branching as the other
        /// Error overloads.
        /// </summary>
        public void ErrorKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}", ex);
        }

        /// <summary>
        /// A null id leaves the message untagged, while the exception is still logged when present.
        /// </summary>
        public void ErrorOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
        }

        /// <summary>
        /// Four outcomes: no order gives the message as is; an empty message gives the bare tag; an
        /// empty tag gives the message; otherwise "Closed (O #12-1a2b..9f0e)".
        /// </summary>
        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            if (order == null)
            {
                return message;
            }

            var builtOrderMessage = BuildOrderMessage(order);

            if (string.IsNullOrEmpty(message))
            {
                return builtOrderMessage;
            }

            if (string.IsNullOrEmpty(builtOrderMessage)) 
            {
                return message;
            }
            
            return $"{message} ({builtOrderMessage})";
        }

        /// <summary>
        /// A Guid always yields a tag, so only an empty message changes the shape, giving the bare
        /// "O-1a2b..9f0e".
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            var builtOrderIdMessage = BuildOrderIdMessage(orderId);

            if (string.IsNullOrEmpty(message))
            {
                return builtOrderIdMessage;
            }

            return $"{message} ({builtOrderIdMessage})";
        }

		/// <summary>
		/// Unwraps the nullable and reuses the Guid version; null skips tagging entirely.
		/// </summary>
		private string BuildMessageWithOrderId(string message, Guid? orderId)
        {
            return orderId != null ? BuildMessageWithOrderId(message, (Guid)orderId) : message;
		}

		/// <summary>
		/// Mirrors BuildMessageWithOrder with the kitchen "KO" tag.
		/// </summary>
		private string BuildMessageWithKitchenOrder(string message, IKitchenOrder order = null)
        {
            if (order == null)
            {
                return message;
            }

            var builtOrderMessage = BuildKitchenOrderMessage(order);

            if (string.IsNullOrEmpty(message))
            {
                return builtOrderMessage;
            }

            if (string.IsNullOrEmpty(builtOrderMessage))
            {
                return message;
            }
            
            return $"{message} ({builtOrderMessage})";
        }

        /// <summary>
        /// Mirrors BuildMessageWithOrderId with the "KO-" prefix.
        /// </summary>
        private string BuildMessageWithKitchenOrderId(string message, Guid orderId)
        {
            var builtOrderIdMessage = BuildKitchenOrderIdMessage(orderId);

            if (string.IsNullOrEmpty(message))
            {
                return builtOrderIdMessage;
            }

            return $"{message} ({builtOrderIdMessage})";
        }

        /// <summary>
        /// Returns "" for null so callers can tell there is nothing to append.
        /// </summary>
        private string BuildOrderMessage(IOrder order = null)
        {
            if (order == null)
            {
                return "";
            }

            // Four characters from each end of the id keep the tag short, e.g. number 12 gives "O
            // #12-1a2b..9f0e".
            return $"O #{order.Number}-{order.Id.ToTrimString(4)}";
        }

        /// <summary>
        /// Id-only tags omit "#" and a number, so "O-" marks entries where only the id was known.
        /// </summary>
        private string BuildOrderIdMessage(Guid orderId)
        {
            return $"O-{orderId.ToTrimString(4)}";
        }

        /// <summary>
        /// Null returns "" so BuildMessageWithKitchenOrder keeps the message untagged.
        /// </summary>
        private string BuildKitchenOrderMessage(IKitchenOrder order = null)
        {
            if (order == null)
            {
                return "";
            }

            // Kitchen tags read like "KO #7-1a2b..9f0e".
            return $"KO #{order.Number}-{order.Id.ToTrimString(4)}";
        }

        /// <summary>
        /// Same trimming as the order id tag, with the "KO-" prefix.
        /// </summary>
        private string BuildKitchenOrderIdMessage(Guid orderId)
        {
            return $"KO-{orderId.ToTrimString(4)}";
        }
    }
}
