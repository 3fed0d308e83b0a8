/*
 * Pairs a chart profile with touch and upload flags for binding. Each flag raises PropertyChanged
 * through Notify on every set, while ChartProfile raises none.
 */
namespace Velsavel.Products.AquaflexApp.Models
{
    public class ChartNUploadProfile : ModelBase
    {
        bool isTouchEnabled;
        public bool IsTouchEnabled
        {
            get { return isTouchEnabled; }
            set { isTouchEnabled = value; Notify("IsTouchEnabled"); }
        }

        bool isUploadEnabled;
        public bool IsUploadEnabled
        {
            get { return isUploadEnabled; }
            set { isUploadEnabled = value; Notify("IsUploadEnabled"); }
        }

        public Data.Types.ChartProfile ChartProfile { get; set; }
    }
}
