/*
 * Posts an XML string as the body of an HTTP POST through RestSharp and returns the response text.
 * The content type and optional Basic credential come from two static fields that callers set
 * before each call.
 */
using System.Text;
using System.Net;
using RestSharp;
using RestSharp.Serializers;
using RestSharp.Deserializers;

namespace EInvoice.Core.Launching;

class RestCaller
{

    public static string contentType = "text/html;charset=UTF-8";
    public static string authorization = null;

    public static string Execute(string inXml, string url)
    {
        var client = new RestClient(url);
        var request = new RestRequest(Method.POST);
        request.AddHeader("Accept", contentType);
        request.AddHeader("Accept-Encoding", "gzip,deflate");
        // The stored value is appended after "Basic " as is; no encoding happens here.
        if (!string.IsNullOrEmpty(authorization))
            request.AddHeader("Authorization", "Basic " + authorization);
        request.AddParameter(contentType, inXml, ParameterType.RequestBody);

        IRestResponse response = client.Execute(request);

        if (response.ErrorException != null)
        {
            throw response.ErrorException;
        }

        return response.Content;
    }
}
