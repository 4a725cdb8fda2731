/*
 * Plain Data Naming A Product; UptodataRoot Matches Its Product.FullName Against Each Component's
 * SoftwareID.
 */
namespace SandboxHeaderSpace
{
    public class OEMDescription
    {
        public string Name;
    }

    public class ProductDescription
    {
        public string FullName;
    }

    public class SoftwareDescription
    {
        public OEMDescription OEM;
        public ProductDescription Product;
    }
}
