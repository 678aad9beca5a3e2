/*
 * Supplies a subclass of MainActivity whose overridden properties return the Android layout, view
 * and drawable resource IDs for its form, main, landscape and move-data screens. OnCreate and
 * OnResume only forward to the base class.
 */
using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.OS;

namespace lorriRo
{
    /// <summary>
    /// Listing these configuration changes tells Android to keep the activity running on rotation
    /// or resize instead of recreating it. With MainLauncher false, it gets no launcher entry of
    /// its own.
    /// </summary>
    [Activity(
        Label = "lorriRo EFB",
        Theme = "@style/Color.Splash",
        Icon = "@drawable/efb_icon",
        MainLauncher = false,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.ScreenLayout
    )]
    public class _MainActivity : MainActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
        }

        protected override void OnResume()
        {
            base.OnResume();
        }

        #region EFB_Form
        #region Form resource IDs
        public override int ResourceLayout_Form_SKIA => Resource.Layout.LayoutFormSKIA;
        public override int ResourceLayout_Form_SKIAGL => Resource.Layout.LayoutFormSKIAGL;
        #endregion
        #endregion

        #region EFB_Main
        #region Main resource IDs
        /// <summary>
        /// These main-layout IDs are literal integers, not Resource constants, so they don't follow
        /// regenerated resource IDs.
        /// </summary>
        public override int ResourceLayout_Main_NATIVE => 2131296264;

        public override int ResourceLayout_Main_SKIA => 2131296269;

        public override int ResourceLayout_Main_Landscape_NATIVE => 2131296265;

        public override int ResourceLayout_Main_Landscape_SKIA => 2131296266;

        public override int ResourceLayout_Main_MoveData_NATIVE => 2131296267;

        public override int ResourceLayout_Main_MoveData_SKIA => 2131296268;

        public override int ResourceFullImageViewID_NATIVE => Resource.Id.imageView;

        public override int ResourceFullImageViewID_SKIA => Resource.Id.imageViewSKIA;

        public override int ResourceFullImageViewID_SKIAGL => Resource.Id.imageViewSKIAGL;

        public override int ResourceSplashImage => Resource.Drawable.splash;

        public override int ResourceSplashImage_Landscape => Resource.Drawable.splash_landscape;

        public override int ResourceSplashImage_MoveData => Resource.Drawable.splash_moveData;

        /// <summary>
        /// Resolves to the same view ID as ResourceFullImageViewID_NATIVE.
        /// </summary>
        public override int ResourceSplashImageViewID => Resource.Id.imageView;
        #endregion
        #endregion
    }
}
