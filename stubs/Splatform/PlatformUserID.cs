// Plain stand-in for the platform assembly (Splatform), which cannot be had here: the account id
// of the local user, spelled "<platform>_<id>".
namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public override string ToString() => (m_platform ?? "") + "_" + (m_userID ?? "");
    }
}
