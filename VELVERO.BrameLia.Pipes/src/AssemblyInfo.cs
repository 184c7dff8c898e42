namespace VELVERO.BrameLia.Pipes
{
    public class AssemblyInfo
    {
        public AssemblyInfo()
        { }
    }
}
