/*
 * Data contracts for the SailPlay API, written and read with Json.NET: response statuses, a
 * purchase's fields and cart lines, a guest, tag lists and a purchase result. The JsonProperty
 * names map the API's snake_case fields onto the properties. ResponceStatus travels as the strings
 * "ok" and "error" through StringEnumConverter. UserData compares guests by Id alone.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clients.SailPlay.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResponceStatus
    {
        [EnumMember(Value = "ok")] Success,
        [EnumMember(Value = "error")] Error
    }

    public enum ResponceStatusCode
    {
        None = 0,
        /// <summary>
        /// A status_code missing from the JSON leaves StatusCode at None (0).
        /// </summary>
        UserNotFound = -3001
    }
}

namespace Clients.SailPlay.Params
{
    /// <summary>The fields of a purchase sent to SailPlay.</summary>
    public enum CalcParam
    {
        /// <summary>
        /// Used as keys of the purchase dictionary that NewPurchase sends as its JSON body.
        /// </summary>
        OrderNum,
        Phone,
        Card,
        Cart
    }

    public class CartItem
    {
        [JsonProperty("sku")] public string Sku { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("quantity")] public decimal Quantity { get; set; }
        [JsonProperty("price")] public decimal Price { get; set; }
    }
}

namespace Clients.SailPlay.Models
{
    using Clients.SailPlay.Enums;

    /// <summary>A SailPlay guest; two are equal when they are the same guest.</summary>
    public class UserData
    {
        [JsonProperty("status")] public ResponceStatus Status { get; set; }
        [JsonProperty("status_code")] public ResponceStatusCode StatusCode { get; set; }
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("phone")] public string Phone { get; set; }
        [JsonProperty("card")] public string Card { get; set; }
        [JsonProperty("first_name")] public string FirstName { get; set; }

        /// <summary>
        /// Equality is by Id only. Two null references are equal, since both sides give a null
        /// long?. A null and a guest are unequal even when the guest's Id is 0, because a null
        /// long? never equals 0.
        /// </summary>
        public static bool operator ==(UserData left, UserData right) => left?.Id == right?.Id;
        public static bool operator !=(UserData left, UserData right) => !(left == right);
        public override bool Equals(object obj) => obj is UserData other && this == other;
        /// <summary>
        /// Hashes Id alone so it agrees with Equals. Guests that differ only in phone, card or name
        /// hash alike and count as equal.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();
    }

    public class TagItem
    {
        /// <summary>
        /// The JSON name field is exposed as TagValue.
        /// </summary>
        [JsonProperty("name")] public string TagValue { get; set; }
    }

    public class TagList
    {
        [JsonProperty("status")] public ResponceStatus Status { get; set; }
        [JsonProperty("tags")] public List<TagItem> Tags { get; set; }
    }
}

namespace Clients.SailPlay.ResponceContent
{
    using Clients.SailPlay.Enums;

    public class PurchaseResponceContent
    {
        [JsonProperty("status")] public ResponceStatus Status { get; set; }
        [JsonProperty("purchase_id")] public long PurchaseId { get; set; }
    }
}
