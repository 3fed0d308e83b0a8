/*
 * Chooses a product connector from a device's console banner text and passes the connection object
 * to it; unrecognised text yields null.
 */
using Velsavel.Products.SI162;
using Velsavel.Products.SI95;
using System;
namespace Velsavel.Products
{
    public class ProductLoader
    {
        public static IProductConnector LoadConnectorTypeFromConsoleResponse(string response, object connectionObject)
        {
            IProductConnector result = null;
            response = response.ToLower();
            if (response.StartsWith("si"))
            {
                // The longer "si." prefix is tested first so that its dot is stripped too.
                if (response.StartsWith("si."))
                    response = response.Remove(0, 3);
                else
                    response = response.Remove(0, 2);

                // This test comes before the plain "95" test because both match "95"; for example,
                // "SI.95 COMv2" becomes "95 comv2" and gets an SI162 connector.
                if (response.StartsWith("95") && response.Contains(" comv2"))
                    result = new SI162ProductConnector(connectionObject);
                else if (response.StartsWith("95"))
                    result = new SI95ProductConnector(connectionObject);
            }
            else
                result = null;

            return (result);
        }
    }
}
