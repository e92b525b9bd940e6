using System.Collections.Generic;

namespace AionLauncher
{
    // 서버가 주는 manifest.json. 필드 이름은 JSON 이름 그대로 (JavaScriptSerializer가 채운다).
    public class Manifest
    {
        public string version, generated, notice, base_url, ui_default_preview;
        public List<FileEntry> files;
        public List<string> obsolete;          // 지울 옛 파일 (클라 폴더 기준 상대 경로)
        public ServerInfo server;
        public RelayInfo relay;
        public TokenInfo token;
        public LauncherInfo launcher;
        public BrandInfo brand;
        public LinksInfo links;
        public StatsInfo stats;
        public List<UiColorInfo> ui_colors;
        public GameInfo game;
    }

    // url이 비면 path 자리에 있는 파일을 받는다 (둘 다 base_url 기준 상대 경로)
    public class FileEntry { public string path, md5, url; public long size; }
    public class ServerInfo { public string host; public int port; }
    public class RelayInfo { public bool enabled; public int listen_port; public List<RelayMap> maps; }
    public class RelayMap { public int listen, target_port; }
    public class TokenInfo { public bool enabled; public string url; }
    public class LauncherInfo { public string version, url, md5; }
    public class BrandInfo { public string name, title; }
    public class LinksInfo { public string discord; }
    public class StatsInfo { public string players, exp, drop; }
    public class UiColorInfo { public int id, hue, sat; public string name, md5, url, preview; public long size; }
    public class GameInfo { public string exe, args; }
}
