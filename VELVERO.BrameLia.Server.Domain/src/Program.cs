namespace VELVERO.BrameLia.Server.Domain
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // do nothing, this class is only here to generate the migration-files
        }
    }
}
