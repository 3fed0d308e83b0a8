/*
 * Holds a connection method and its accompanying string, fixed at construction and readable only
 * through getters.
 */
namespace Velsavel.Products.Cyvevo.CLUCommon
{
    public class ProductConnectionInfo
    {
        private ProductConnectionMethod _method;
        private string _info;

        public ProductConnectionMethod ConnectionMethod
        {
            get
            {
                return _method;
            }
        }

        public string ConnectionInformation
        {
            get
            {
                return _info;
            }
        }

        /// <summary>
        /// Stores both arguments as given, without validation; a null Info stays null.
        /// </summary>
        public ProductConnectionInfo(ProductConnectionMethod Method, string Info)
        {
            _method = Method;
            _info = Info;
        }
    }
}
