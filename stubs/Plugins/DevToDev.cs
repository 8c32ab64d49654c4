// Stand-in of the DevToDev analytics SDK: records and logs what the game sends; receipts are never verified.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevToDev
{
    public enum ReceiptVerificationStatus
    {
        ReceiptNotVerified
    }

    public class RecordedCall
    {
        public string                       Name;
        public IDictionary<string, object>  Data;
    }

    public class ActiveUser
    {
        bool cheater;

        public void SetUserData(string _key, object _value)
        {
            Analytics.Record("SetUserData", new Dictionary<string, object> { { _key, _value } });
        }

        public bool Cheater
        {
            get { return cheater; }
            set
            {
                cheater = value;
                Analytics.Record("Cheater", new Dictionary<string, object> { { "value", value } });
            }
        }
    }

    public static class Analytics
    {
        /// <summary>
        /// Recorded and the console lines exist only in this stub; the real SDK sends these calls
        /// to its analytics service.
        /// </summary>
        public static readonly List<RecordedCall>   Recorded    = new List<RecordedCall>();
        public static readonly string               UserId      = Guid.NewGuid().ToString("N");
        public static readonly ActiveUser           ActiveUser  = new ActiveUser();

        public static void CustomEvent(string _name, IDictionary<string, object> _params = null)
        {
            Record(_name, _params);
        }

        public static void RealPayment(string _transaction_id, float _price, string _product, string _currency)
        {
            Record("RealPayment", new Dictionary<string, object> { { "transaction_id", _transaction_id }, { "price", _price }, { "product", _product }, { "currency", _currency } });
        }

        internal static void Record(string _name, IDictionary<string, object> _data)
        {
            Recorded.Add(new RecordedCall { Name = _name, Data = _data });
            string _text = _data == null ? "" : string.Join(", ", _data.Select(_p => _p.Key + "=" + _p.Value));
            Console.WriteLine("[DevToDev] " + _name + " " + _text);
        }
    }

    public static class AntiCheat
    {
        public static void VerifyReceipt(string _receipt, string _signature, string _public_key, Action<ReceiptVerificationStatus> _callback)
        {
            Analytics.Record("VerifyReceipt", new Dictionary<string, object> { { "receipt", _receipt }, { "signature", _signature }, { "public_key", _public_key } });
            // The callback runs before VerifyReceipt returns; the real SDK answers later, after a
            // server check.
            _callback(ReceiptVerificationStatus.ReceiptNotVerified);
        }
    }
}
