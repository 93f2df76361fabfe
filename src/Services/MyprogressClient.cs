/*
 * Sends bearer-authenticated HTTP requests to an external system and returns the response body as
 * text. FetchAsync passes no content, so it always issues a GET through SendAsync, which POSTs
 * JSON only when content is non-empty. Each call's duration is logged.
 */
using Administration.Data.Contracts;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Web;

namespace Administration.Data.Services;

public class MyprogressClient : IDataClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;

    public MyprogressClient(HttpClient httpClient, ILogger<MyprogressClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public Task<string> FetchAsync(string systemUrl, string apiUrl, string authToken, string content = "")
    {
        return SendAsync(systemUrl, apiUrl, authToken);
    }

    public async Task<String> SendAsync(string systemUrl, string apiUrl, string authToken, string content = "")
    {
        // Clearing and resetting the default headers on the injected HttpClient makes each call
        // carry only the token passed to it.
        _httpClient.DefaultRequestHeaders.Clear();
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
        var sw = new Stopwatch();

        // start the timer
        sw.Start();
        var url = HttpUtility.UrlDecode(systemUrl) + "/" + apiUrl.TrimStart('/');
        HttpResponseMessage response;
        if (string.IsNullOrEmpty(content))
        {
            response = await _httpClient.GetAsync(url);
        }
        else
        {
            response = await _httpClient.PostAsync(url, new StringContent(content, Encoding.UTF8, "application/json"));
        }

        sw.Stop();
        _logger.LogInformation("Made an API call to {@Url} for system {@SystemUrl} in {Elapsed:000} ms.", url, systemUrl, sw.ElapsedMilliseconds);

        var result = await response.Content.ReadAsStringAsync();

        // A failed call is logged, but its body is still returned like a successful one.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("API call to {@Url} for system {@SystemUrl} was not successful. Error {Error}", url, systemUrl, result);
        }

        return result;
    }
}
