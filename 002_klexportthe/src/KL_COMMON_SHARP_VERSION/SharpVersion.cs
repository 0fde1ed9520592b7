namespace KL_COMMON_SHARP_VERSION
{
    /// <summary>
    /// These are constants, so their values are compiled into referencing assemblies and a change
    /// needs those rebuilt.
    /// </summary>
    public static class SharpVersion
    {
        public const string KL_SHARP_VERSION_NO = "9.6.0.2";
		public const string KL_SHARP_VERSION_PRODUCT_NAME = "ExampleDocument";
		public const string IRISPDF_VERSION = "9_5";

        public const string KL_MODULENAME_APP_WFSERVICE = "Watched Folders Service 9.5";
		public const string KL_COPYRIGHT = "2002-2012 (c) Example Vendor Ltd. All rights reserved.";
    }
}
