// Stand-in for the PELDEVIK licence server, which can't be had here. It answers every call with a
// refusal, so nothing it says unlocks the licence. Run it with
//   dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:PORT
// and point the program at it with PELDEVIK_LICENSE_URL=http://127.0.0.1:PORT/
LicenseServer.Refusals.Create(args).Run();

namespace LicenseServer
{
    public static class Refusals
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateSlimBuilder(args).Build();
            app.Map("{**path}", () => Results.Json(new { ok = false, error = "license_inactive" }, statusCode: StatusCodes.Status403Forbidden));
            return app;
        }
    }
}
