// Stand-in for iikoFront's plug-in API: the host's helper extensions and serializers that this plug-in uses.
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>Binds the client to the order in one edit session; true when the order holds the client afterwards.</summary>
        public static bool AddClientToOrder(this IOperationService operationService, IOrder order, IClient client, ICredentials credentials)
        {
            var editSession = operationService.CreateEditSession();
            editSession.AddClientToOrder(client, order);
            operationService.SubmitChanges(editSession, credentials);
            return operationService.GetOrderById(order.Id).CustomerIds.Contains(client.Id);
        }
    }
}

namespace Resto.Front.Api.Serializers
{
    /// <summary>Serializes the additional data that the host keeps with a payment item.</summary>
    public static class Serializer
    {
        public static string Serialize<T>(T value)
        {
            using var writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, value);
            return writer.ToString();
        }
    }
}
