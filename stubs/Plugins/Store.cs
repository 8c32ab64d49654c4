// Stand-in of the app store billing (Google Play through Unity IAP): knows the game's products, every purchase fails unless a test pays the next one.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Billing
{
    public class StoreProduct
    {
        public string   ID;
        public bool     Subscription;
        public double   Price;
        public string   Currency;
        public string   LocalizedPrice;
    }

    public class StorePurchase
    {
        public string   TransactionID;
        public string   Receipt;        // Unity IAP receipt: {"Store","TransactionID","Payload":{"json","signature"}}
    }

    public static class AppStore
    {
        const string PACKAGE_NAME = "com.welrazo.stories";

        // товары, заведённые в консоли магазина (цены - магазина, не игры)
        static readonly StoreProduct[] Products =
        {
            Product("com.welrazo.stories.diamonds1", 75),
            Product("com.welrazo.stories.diamonds2", 149),
            Product("com.welrazo.stories.diamonds3", 299),
            Product("com.welrazo.stories.diamonds4", 599),
            Product("com.welrazo.stories.diamonds5", 1490),
            Product("com.welrazo.stories.keys1", 75),
            Product("com.welrazo.stories.keys2", 149),
            Product("com.welrazo.stories.keys3", 299),
            Product("com.welrazo.stories.vip", 379, true),
        };
        static readonly HashSet<string> ActiveSubscriptions = new HashSet<string>();
        static bool PayNext;

        static StoreProduct Product(string _id, double _price, bool _subscription = false)
        {
            // Every price is in rubles with a comma decimal and a ruble sign, whatever the device
            // locale. A real store shows each user a price in their own country's currency.
            return new StoreProduct { ID = _id, Price = _price, Currency = "RUB", LocalizedPrice = _price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') + " ₽", Subscription = _subscription };
        }

        // true, когда магазин знает все запрошенные товары
        public static bool Initialize(IEnumerable<string> _ids)
        {
            PayNext = false;
            foreach (string _id in _ids)
            {
                if (GetProduct(_id) == null)
                {
                    Console.WriteLine("[Store] initialize failed: unknown product " + _id);
                    return false;
                }
            }
            Console.WriteLine("[Store] initialized");
            return true;
        }

        public static StoreProduct GetProduct(string _id)
        {
            return Array.Find(Products, _p => _p.ID == _id);
        }

        public static bool IsSubscribed(string _id)
        {
            return ActiveSubscriptions.Contains(_id);
        }

        public static void Purchase(string _id, Action<StorePurchase> _on_paid, Action<string> _on_failed)
        {
            StoreProduct _product = GetProduct(_id);
            if (_product == null || !PayNext)
            {
                string _reason = _product == null ? "ProductUnavailable" : "PaymentDeclined";
                Console.WriteLine("[Store] purchase of " + _id + " failed: " + _reason);
                _on_failed(_reason);
                return;
            }
            PayNext = false;
            if (_product.Subscription)
            {
                ActiveSubscriptions.Add(_id);
            }
            string _order   = "GPA." + Guid.NewGuid().ToString("N").Substring(0, 16);
            string _json    = JsonConvert.SerializeObject(new { orderId = _order, packageName = PACKAGE_NAME, productId = _id, purchaseTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), purchaseState = 0, purchaseToken = Guid.NewGuid().ToString("N") });
            // The signature is random bytes, not a Google Play signature over the purchase json,
            // so it cannot pass a check against the app's public key.
            string _payload = JsonConvert.SerializeObject(new { json = _json, signature = Convert.ToBase64String(Guid.NewGuid().ToByteArray()) });
            Console.WriteLine("[Store] purchase of " + _id + " paid, order " + _order);
            _on_paid(new StorePurchase { TransactionID = _order, Receipt = JsonConvert.SerializeObject(new { Store = "GooglePlay", TransactionID = _order, Payload = _payload }) });
        }

        // только для тестов: следующая покупка будет оплачена
        public static void PayNextPurchase()
        {
            PayNext = true;
        }

        // только для тестов: подписки истекли
        public static void LapseSubscriptions()
        {
            ActiveSubscriptions.Clear();
        }
    }
}
