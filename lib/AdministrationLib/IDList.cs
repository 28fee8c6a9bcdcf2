namespace AdministrationLib
{
    /// <summary>
    /// 逗号分隔的ID串，只保留数字ID（拼入 IN (...)）
    /// </summary>
    internal static class IDList
    {
        internal static string Format(string IDs)
        {
            string ret = "";
            foreach (string s in (IDs ?? "").Split(','))
            {
                long id;
                if (long.TryParse(s.Trim(), out id))
                {
                    ret += (ret == "" ? "" : ",") + id;
                }
            }
            return ret == "" ? "0" : ret;
        }
    }
}
