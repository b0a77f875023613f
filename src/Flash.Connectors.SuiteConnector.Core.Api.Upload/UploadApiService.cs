/*
 * Uploads data to the Suite as multipart/form-data POSTs. Plate images go with an MD5 checksum and
 * metadata fields, and support packages with a SHA-1 checksum sent as a header. Each public method
 * builds its URI through UriService from the parameter, builds the content, sends it, and disposes
 * the content once the send completes. Exceptions from the HTTP client are not caught here and
 * reach the caller.
 */
using Flash.Connectors.SuiteConnector.Abstractions.Api.Upload;
using Flash.DataModel.Database.Interface;
using Talbetra.Flash.Common.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Connectors.SuiteConnector.Core.Client;
using Flash.Utils.Cryptography;
using Flash.Connectors.SuiteConnector.Core.Api.Plate;

namespace Flash.Connectors.SuiteConnector.Core.Api.Upload;

internal class UploadApiService : IUploadApiService
{
    private readonly ICommonHttpClient<SuiteApiClient, PlateApiService> _commonHttpClient;
    private readonly ICSWLogger _logger;
    private readonly UriService _uriService;

    public UploadApiService(ICommonHttpClient<SuiteApiClient, PlateApiService> commonHttpClient, ICSWLogger logger,
        UriService uriService)
    {
        _commonHttpClient = commonHttpClient;
        _logger = logger;
        _uriService = uriService;
    }

    public async Task UploadImageAsync(IFlashImageToUpload parameter)
    {
        _logger.LogDebug($"Started transfer for {parameter.CanonicalPath}");

        string uri = _uriService.CreateUri("{0}plate/{1}/run-step/{2}/image/{3}", parameter);
        using HttpContent imageContent = GenerateFlashImageMultipartContent(parameter);
        await _commonHttpClient.SendPostAsync<string>(uri, imageContent);
    }

    public async Task<ServiceResponse> UploadSupportPackageAsync(IFlashSupportPckgToUpload parameter)
    {
        _logger.LogInfo($"Upload Support Package from {parameter.FromDate} to {parameter.ToDate}");

        string uri = _uriService.CreateUri("{0}service/log?logsStartTime={1}&logsEndTime={2}", parameter);
        using HttpContent supportPackageContent = GenerateRequestBody(parameter);

        Dictionary<string, string> headers = new()
            { { "checksum", parameter.GetSHA1ChecksumData() } };
        parameter.FileData.Seek(0, SeekOrigin.Begin); // the checksum read the file to its end
        await _commonHttpClient.SendPostAsync<string>(uri, supportPackageContent, headers);

        // Success is returned whenever the POST completes without throwing; the response itself is
        // not inspected.
        return new ServiceResponse(ServiceResponseCode.Success);
    }

    /// <summary>
    /// Builds the image body in order. First it computes the MD5 of the stream. Then it rewinds the
    /// stream and copies it into a byte array. Finally it adds the bytes as a zip part, followed by
    /// the checksum, path and creation-date text parts.
    /// </summary>
    private HttpContent GenerateFlashImageMultipartContent(IFlashImageToUpload param)
    {
        using MemoryStream memStream = new();
        // The boundary changes from call to call because it is built from the current UTC tick
        // count in hex.
        string boundary = "--" + DateTime.UtcNow.Ticks.ToString("x");
        MultipartFormDataContent multipartContent = new(boundary);
        
        Stream fileData = param.FileData.Value;
        
        string imageChecksum = MD5Calculator.GetMD5ChecksumRaw(fileData);
            
        _logger.LogDebug($"Sending image to suite. ContentType: {multipartContent.Headers.ContentType}");
        _logger.LogInfo($"Checksum: {imageChecksum}");
        _logger.LogDebug($"CanonicalPath: {param.CanonicalPath}");
        _logger.LogDebug($"Bytes in stream: {fileData.Length}");
        _logger.LogDebug($"CreationDate: {param.CreatedDate}");
        _logger.LogDebug($"Position: {param.Position}");
        _logger.LogDebug($"TotalWell: {param.TotalWell}");
        
        // The copy starts from the beginning wherever the checksum calculation left the stream
        // position, so the payload is the whole file the checksum describes.
        fileData.Seek(0, SeekOrigin.Begin);
        fileData.CopyTo(memStream);
        // Copying into an array detaches the part from the caller's stream. The MemoryStream
        // itself is disposed when the method returns.
        byte[] payload = memStream.ToArray();

        ByteArrayContent zipContent = new(payload);
        zipContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        multipartContent.Add(zipContent, "file", $"\"{string.Empty}\"");
        
        multipartContent.Add(new StringContent(imageChecksum), "checksum");
        multipartContent.Add(new StringContent(param.CanonicalPath), "cannonicalPath");
        multipartContent.Add(new StringContent(param.CreatedDate), "creationDate");

        return multipartContent;
    }

    /// <summary>
    /// Unlike the image body, this file part streams from param.FileData instead of copying it.
    /// That stream must therefore stay open and be positioned at its start until the send ends.
    /// </summary>
    private HttpContent GenerateRequestBody(IFlashSupportPckgToUpload param)
    {
        string boundary = "----" + DateTime.UtcNow.Ticks.ToString("x");
        MultipartFormDataContent multipartContent = new(boundary);

        StreamContent zipContent = new(param.FileData);
        zipContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        multipartContent.Add(zipContent, "file", param.FileName);

        return multipartContent;
    }
}
