/*
 * Builds and runs a Kestrel web host that takes its request pipeline from Startup and logs only
 * warnings and above to the console.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Web
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Request bodies are capped at 200,000,000 bytes, about 200 MB.
            var host = new WebHostBuilder()
                .UseKestrel(serverOptions =>
                { serverOptions.Limits.MaxRequestBodySize = 200_000_000; 
                })
                .UseContentRoot(System.IO.Directory.GetCurrentDirectory())
                .ConfigureLogging((WebHostBuilderContext hosting, ILoggingBuilder b) =>
                {
                    // Removes the default log providers, so the console provider below is the only
                    // one.
                    b.ClearProviders();                    
                    b.AddFilter((level) => level >= LogLevel.Warning);
                    b.AddSimpleConsole();
                })
                .UseStartup<Startup>()
                .Build();
            host.Run();
        }
    }
}
