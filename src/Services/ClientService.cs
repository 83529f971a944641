/*
 * Wraps the calls to an HTTP API whose base address is Core.Settings.EndPointUrl: login, two
 * announcement status posts, a client info lookup and a settings save. Each method creates its own
 * HttpClient, writes an anonymous object as a JSON body or query string, and reads the reply into
 * ResultDto or ResultDtoV2. Every method except Login sends a bearer token, and logs through
 * Log.HataLoguYaz when the body is empty, the status is not a success or an exception occurs. Long
 * bodies in those logs are cut by TruncateBody. Each public method catches and logs exceptions
 * instead of rethrowing them, and the only shared state is the two static serializer options.
 */
using ClassroomCrossApp.Dto;
using ClassroomCrossApp.Helpers;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ClassroomCrossApp.Services;

public class ClientService
{
    /// <summary>
    /// Used for outgoing request bodies, so member names are written in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions _writeOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Used for incoming bodies, so a reply field such as "success" still binds to Success whatever
    /// its casing.
    /// </summary>
    private static readonly JsonSerializerOptions _readOptions = new() { PropertyNameCaseInsensitive = true };

    // Hata log'una uzun body dökmemek için: 500 karakter + "...[+N char]".
    private static string TruncateBody(string body, int max = 500)
    {
        // A null or empty body is logged as the marker text instead of a blank. For example, a
        // 1200-character body becomes its first 500 characters plus "...[+700 char]".
        if (string.IsNullOrEmpty(body)) return "(bos)";
        if (body.Length <= max) return body;
        return body[..max] + $"...[+{body.Length - max} char]";
    }

    /// <summary>
    /// Login sends no bearer header. Its reply body is deserialized whatever the HTTP status is, so
    /// an error reply is bound into ResultDto just like a success.
    /// </summary>
    public async Task<ResultDto> Login(string username, string password)
    {
        var resultDto = new ResultDto();
        // This starts empty so the catch block can log it even when the failure happens before any
        // body is read.
        string responseString = "";
        try
        {
            string apiUrl = Core.Settings.EndPointUrl + "/Auth/loginClientV2";
            var req = new { username, password };
            using var httpClient = new HttpClient();
            var content = new StringContent(JsonSerializer.Serialize(req, _writeOptions), Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(apiUrl, content);
            responseString = await response.Content.ReadAsStringAsync();

            resultDto = JsonSerializer.Deserialize<ResultDto>(responseString, _readOptions);
            return resultDto;
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz($"_responseString=> {responseString} -- {ex}", "LoginService", "");
            resultDto.Success = false;
            resultDto.ErrorMessage = ex.InnerException?.Message?.Contains("Uzak") == true ? "Internet baglantinizi kontrol ediniz !" : ex.Message;
            return resultDto; // Başarısızlık durumunda her zaman false dön
        }
    }

    public async Task<ResultDto> AnnouncementIsSuccess(int studentMovementId, int clientId, string token)
    {
        var resultDto = new ResultDto();
        string endPoint = Core.Settings.EndPointUrl + "/anons/AnnouncementIsSuccess";
        string responseString = "";
        // This stays 0 until a response arrives, so HTTP=0 in the catch log means no response was
        // received.
        int statusCode = 0;
        try
        {
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var req = new { studentMovementId, clientId };
            var content = new StringContent(JsonSerializer.Serialize(req, _writeOptions), Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(endPoint, content);
            statusCode = (int)response.StatusCode;
            responseString = await response.Content.ReadAsStringAsync();
            // The empty-body check comes before the status check, so an empty error reply is
            // logged as "Bos response" with its status. In that case the caller gets a
            // default-constructed ResultDto.
            if (string.IsNullOrWhiteSpace(responseString))
            {
                Log.HataLoguYaz($"Bos response | HTTP={statusCode} {response.StatusCode} | Endpoint={endPoint} | studentMovementId={studentMovementId} clientId={clientId}", "AnnouncementIsSuccess", "");
                return resultDto;
            }
            if (!response.IsSuccessStatusCode)
            {
                Log.HataLoguYaz($"HTTP basarisiz | HTTP={statusCode} {response.StatusCode} | Endpoint={endPoint} | Body={TruncateBody(responseString)}", "AnnouncementIsSuccess", "");
                return resultDto;
            }
            // A body of JSON null deserializes to null and is replaced with a default ResultDto,
            // so callers never get null from this path.
            resultDto = JsonSerializer.Deserialize<ResultDto>(responseString, _readOptions) ?? new ResultDto();
            return resultDto;
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz($"{ex.GetType().Name}: {ex.Message} | HTTP={statusCode} | Endpoint={endPoint} | RawBody={TruncateBody(responseString)}", "AnnouncementIsSuccess", "");
        }
        return resultDto;
    }

    /// <summary>
    /// This follows the same flow as AnnouncementIsSuccess, but guidId is added to the body and to
    /// the empty-body log line.
    /// </summary>
    public async Task<ResultDto> AnnouncementIsForverded(int studentMovementId, int clientId, string token, Guid guidId)
    {
        var resultDto = new ResultDto();
        string endPoint = Core.Settings.EndPointUrl + "/anons/AnnouncementIsForverded";
        string responseString = "";
        int statusCode = 0;
        try
        {
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var req = new { studentMovementId, clientId, guidId };
            var content = new StringContent(JsonSerializer.Serialize(req, _writeOptions), Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(endPoint, content);
            statusCode = (int)response.StatusCode;
            responseString = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(responseString))
            {
                Log.HataLoguYaz($"Bos response | HTTP={statusCode} {response.StatusCode} | Endpoint={endPoint} | studentMovementId={studentMovementId} clientId={clientId} guidId={guidId}", "AnnouncementIsForverded", "");
                return resultDto;
            }
            if (!response.IsSuccessStatusCode)
            {
                Log.HataLoguYaz($"HTTP basarisiz | HTTP={statusCode} {response.StatusCode} | Endpoint={endPoint} | Body={TruncateBody(responseString)}", "AnnouncementIsForverded", "");
                return resultDto;
            }
            resultDto = JsonSerializer.Deserialize<ResultDto>(responseString, _readOptions) ?? new ResultDto();
            return resultDto;
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz($"{ex.GetType().Name}: {ex.Message} | HTTP={statusCode} | Endpoint={endPoint} | RawBody={TruncateBody(responseString)}", "AnnouncementIsForverded", "");
        }
        return resultDto;
    }

    public async Task<ResultDtoV2> GetClientInfoAsync(string clientType, int id, string token)
    {
        var resultDto = new ResultDtoV2();
        // A null clientType is sent as an empty value, and the value is escaped for the query. For
        // example, "a b" becomes "a%20b".
        string endPoint = $"{Core.Settings.EndPointUrl}/client/ClientInfo"
                        + $"?clientType={Uri.EscapeDataString(clientType ?? "")}&id={id}";
        string responseString = "";
        int statusCode = 0;
        try
        {
            // If the 10 second limit is exceeded, HttpClient throws a TaskCanceledException. The
            // catch block turns it into a failed result carrying the exception message. The other
            // methods keep HttpClient's default timeout.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var response = await httpClient.GetAsync(endPoint);
            statusCode = (int)response.StatusCode;
            responseString = await response.Content.ReadAsStringAsync();

            if (string.IsNullOrWhiteSpace(responseString))
            {
                Log.HataLoguYaz($"Bos response | HTTP={statusCode} {response.StatusCode} | Endpoint={endPoint}", "GetClientInfoAsync", "");
                // Unlike the ResultDto methods, failures here carry Success = false and a Message
                // that names the status, for example "HTTP 404 bos body".
                return new ResultDtoV2 { Success = false, Message = $"HTTP {statusCode} bos body" };
            }
            if (!response.IsSuccessStatusCode)
            {
                Log.HataLoguYaz($"HTTP basarisiz | HTTP={statusCode} {response.StatusCode} | Endpoint={endPoint} | Body={TruncateBody(responseString)}", "GetClientInfoAsync", "");
                return new ResultDtoV2 { Success = false, Message = $"HTTP {statusCode}" };
            }

            // A JSON null body becomes a default ResultDtoV2 rather than null.
            resultDto = JsonSerializer.Deserialize<ResultDtoV2>(responseString, _readOptions) ?? new ResultDtoV2();
            return resultDto;
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz($"{ex.GetType().Name}: {ex.Message} | HTTP={statusCode} | Endpoint={endPoint} | RawBody={TruncateBody(responseString)}", "GetClientInfoAsync", "");
            resultDto = new ResultDtoV2 { Success = false, Message = ex.Message };
        }
        return resultDto;
    }

    /// <summary>
    /// data is a string and is serialized as a JSON string value, so any JSON it holds is sent
    /// escaped inside the "data" field, not as a nested object.
    /// </summary>
    public async Task<ResultDto> SaveSettings(int clientId, string token, string data)
    {
        var resultDto = new ResultDto();
        string endPoint = Core.Settings.EndPointUrl + "/Client/saveSettings";
        string responseString = "";
        int statusCode = 0;
        try
        {
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var req = new { clientId, data };
            var content = new StringContent(JsonSerializer.Serialize(req, _writeOptions), Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync(endPoint, content);
            statusCode = (int)response.StatusCode;
            responseString = await response.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(responseString))
            {
                Log.HataLoguYaz($"Bos response | HTTP={statusCode} {response.StatusCode} | Endpoint={endPoint} | clientId={clientId}", "SaveSettings", "");
                return resultDto;
            }
            if (!response.IsSuccessStatusCode)
            {
                Log.HataLoguYaz($"HTTP basarisiz | HTTP={statusCode} {response.StatusCode} | Endpoint={endPoint} | Body={TruncateBody(responseString)}", "SaveSettings", "");
                // A non-success status returns a default ResultDto, and the body is only seen in
                // the log.
                return resultDto;
            }
            resultDto = JsonSerializer.Deserialize<ResultDto>(responseString, _readOptions) ?? new ResultDto();
            return resultDto;
        }
        catch (Exception ex)
        {
            Log.HataLoguYaz($"{ex.GetType().Name}: {ex.Message} | HTTP={statusCode} | Endpoint={endPoint} | RawBody={TruncateBody(responseString)}", "SaveSettings", "");
        }
        return resultDto;
    }
}
