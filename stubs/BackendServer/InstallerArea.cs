// Stand-in for the maker's installer download server (the UWP bridge, WinSvcInstall): serves the files of data/installers/{version}/.
using System;
using System.IO;

namespace BackendServer
{
    public sealed class InstallerArea : IServiceArea
    {
        private const string Area = "installers";

        public void Register(StandInServer server)
        {
            server.Route("GET", "/non_du/D3/Installers/{version}/{file}", Download);
        }

        /// <summary>The file data/installers/{version}/{file} as it is; 404 when there is none.</summary>
        private static StandInResponse Download(StandInRequest request)
        {
            var folder = request.Server.DataPath("installers") + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(folder, request.RouteValues["version"], request.RouteValues["file"]));
            if (!path.StartsWith(folder, StringComparison.Ordinal) || !File.Exists(path))
            {
                request.Server.Log(Area, $"{request.Path}: no such installer");
                return StandInResponse.Status(404);
            }

            request.Server.Log(Area, $"{request.Path}: {new FileInfo(path).Length} bytes");
            return StandInResponse.Bytes(File.ReadAllBytes(path), "application/octet-stream");
        }
    }
}
