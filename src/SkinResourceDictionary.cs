/*
 * Resource dictionary that loads one of two source URIs depending on App.Skin. Each setter re-runs
 * the selection, so whichever URI matches the active skin is loaded once it is assigned. The URI
 * for the other skin is stored but never loaded.
 */
using System;
using System.Windows;

namespace VDAValidationTool
{
    public class SkinResourceDictionary : ResourceDictionary
    {
        private Uri _elroLioSource;
        private Uri _rallaTroSource;

        public Uri ElroLioSource
        {
            get { return _elroLioSource; }
            set
            {
                _elroLioSource = value;
                UpdateSource();
            }
        }

        public Uri RallaTroSource
        {
            get { return _rallaTroSource; }
            set
            {
                _rallaTroSource = value;
                UpdateSource();
            }
        }

        private void UpdateSource()
        {
            // For example, with App.Skin set to ElroLio and only RallaTroSource assigned so far,
            // source is null and nothing loads. The dictionary loads once ElroLioSource is set,
            // and it is not reloaded when the same URI is assigned again.
            Uri source = App.Skin == Skin.ElroLio ? ElroLioSource : RallaTroSource;
            if (source != null && Source != source)
            {
                Source = source;
            }
        }
    }
}
