namespace Tools
{
    // Column positions of "SELECT host,password,password_iv_bytes FROM zenderia_dcs".
    public enum ZenderiaDCColumn
    {
        host,
        password,
        password_iv_bytes
    }
}
