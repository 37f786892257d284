/*
 * Posts a request body to an endpoint taken from application settings and reduces the outcome to
 * an ApiResponse. Only HTTP 200 counts as success, other codes carry the raw response, and a
 * thrown exception comes back as its message.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Configuration;

namespace wellaDex
{
  public class ApiTools
  {

    /// <summary>
    /// Sends requestJson as the POST body with a form-urlencoded content type. The HttpClient is
    /// disposed when the method returns, and no exception escapes: each one is caught and returned
    /// with isException set and StatusCode false.
    /// </summary>
    public static async Task<ApiResponse> _CallApiPost(string socket_id, string requestJson)
    {
      try
      {
        String uri = String.Format("{0}?socket_id={1}&shape={2}  ", ConfigurationManager.AppSettings.Get("api_uri"), socket_id, requestJson);

        uri = ConfigurationManager.AppSettings.Get("api_uri");

        using HttpClient objClient = new HttpClient();
        HttpResponseMessage response = new HttpResponseMessage();
        HttpRequestMessage msg = new HttpRequestMessage();

        HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post,
                  uri);
        HttpContent hc = new StringContent(requestJson, Encoding.UTF8, "application/x-www-form-urlencoded");

        response = await objClient.PostAsync(uri, hc);

        String tgresult = await response.Content.ReadAsStringAsync();

        if (response.StatusCode == System.Net.HttpStatusCode.OK)
        {
          return new ApiResponse()
          {
            StatusCode = true
          };
        }
        else
        {
          return new ApiResponse()
          {
            StatusCode = false, ObjectResponse = response
          };
        }
      }
      catch (Exception e)
      {
        return new ApiResponse()
        {
          StatusCode = false,isException=true,ExceptionMessage=e.Message
        };
      }

    }
  }

  /// <summary>
  /// StatusCode is true only for HTTP 200; ObjectResponse is set only for other status codes, and
  /// ExceptionMessage only when isException is true.
  /// </summary>
  public class ApiResponse
  {
    public bool StatusCode { get; set; }
    public HttpResponseMessage ObjectResponse { get; set; }
    public bool isException { get; set; }
    public string ExceptionMessage { get; set; }
  }

}
