/*
 * Plain parameter holders for template content (model, guide, audio, picture and text), each
 * exposing public fields.
 */
namespace lanralia.pelletor.module.template {
    public class ModelParam {
        public string ModelPath;
        public string TipText;
        public string AnimName ;
        public float Cycle;

    }

    public class GuideParam {

        public string Title;
        public string ImagePath;

        /// <summary>
        /// This is the only constructor, so a title must be given; the image path defaults to null.
        /// </summary>
        public GuideParam(string title, string imagePath = null) {
            Title = title;
            ImagePath = imagePath;
        }
    }

    public class AuidoParam {
        public string AudioPath;
    }

    public class PictureParam {
        public string PicturePath;
    }

    public class TextParam {
        public string TextValue;
    }
}
