/*
 * Describes one order as a JSON body through Newtonsoft attributes, pairing terminal, department
 * and both order identifiers with calculation values.
 */
using Clients.SailPlay.Params;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Clients.Payload.Models;

public class OrderPayload
{
    [JsonProperty("store_department_id")]
    public string StoreDepartmentId { get; set; }
    [JsonProperty("terminal_id")]
    public Guid TerminalId { get; set; }
    [JsonProperty("component_key")]
    public string ComponentKey { get; set; }
    [JsonProperty("iiko_order_id")]
    public Guid OrderId { get; set; }
    [JsonProperty("sailplay_order_id")]
    public string OrderIdSailPlay { get; set; }
    /// <summary>
    /// Values are untyped objects keyed by CalcParam.
    /// </summary>
    [JsonProperty("order_info")]
    public Dictionary<CalcParam, object> OrderInfo { get; set; }
}
