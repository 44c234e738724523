/*
 * Column settings for a UI grid. Visible is an inverted view of hidden, so setting Visible to
 * false sets hidden to true.
 */
namespace Lanrafen.Model.App
{
    public class UIGridConfig
    {
        public string @field { get; set; }
        public string size { get; set; }
        public string sizeCalculated { get; set; }
        public string sizeOriginal { get; set; }
        public string sizeType { get; set; }
        public bool hidden { get; set; }
        public bool Visible
        {
            get
            {
                return !hidden;
            }
            set
            {
                hidden = !value;
            }
        }
        public string sortMode { get; set; }
        public bool frozen { get; set; }
        public string Name { get; set; }

    }
}
