namespace Tools
{
    // Column positions of "SELECT ipaddr, username, domain, time, last_verified FROM user_ip_mappings".
    public enum UserIPMappingColumn
    {
        ipaddr,
        username,
        domain,
        time,
        last_verified
    }
}
