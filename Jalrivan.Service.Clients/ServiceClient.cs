using System;
using System.IO;

namespace Jalrivan.Service.Clients
{
    /// <summary>
    /// A typed client of the cloud service.
    /// </summary>
    public interface IServiceClient
    {
    }

    /// <summary>
    /// A file sent as one part of a multipart request.
    /// </summary>
    public class FileParameter
    {
        public FileParameter(Stream data, string fileName = null, string contentType = null)
        {
            Data = data;
            FileName = fileName;
            ContentType = contentType;
        }

        public Stream Data { get; }
        public string FileName { get; }
        public string ContentType { get; }
    }
}
