namespace ARPPLib
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resource1
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resource1()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ARPPLib.Resource1", typeof(Resource1).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static byte[] ARPP_C57BL6_reference_IGKJ
        {
            get { return (byte[])ResourceManager.GetObject("ARPP_C57BL6_reference_IGKJ", resourceCulture); }
        }

        internal static byte[] ARPP_C57BL6_reference_IGKV
        {
            get { return (byte[])ResourceManager.GetObject("ARPP_C57BL6_reference_IGKV", resourceCulture); }
        }

        internal static byte[] ARPP_C57BL6_reference_IGLJ
        {
            get { return (byte[])ResourceManager.GetObject("ARPP_C57BL6_reference_IGLJ", resourceCulture); }
        }

        internal static byte[] ARPP_C57BL6_reference_IGLV
        {
            get { return (byte[])ResourceManager.GetObject("ARPP_C57BL6_reference_IGLV", resourceCulture); }
        }

        internal static byte[] ARPP_Macaca_fascicularis_IGHD_reference
        {
            get { return (byte[])ResourceManager.GetObject("ARPP_Macaca_fascicularis_IGHD_reference", resourceCulture); }
        }

        internal static byte[] ARPP_Macaca_fascicularis_IGHJ_reference
        {
            get { return (byte[])ResourceManager.GetObject("ARPP_Macaca_fascicularis_IGHJ_reference", resourceCulture); }
        }

        internal static byte[] ARPP_Macaca_fascicularis_IGHV_reference
        {
            get { return (byte[])ResourceManager.GetObject("ARPP_Macaca_fascicularis_IGHV_reference", resourceCulture); }
        }

        internal static byte[] ARPP_Macaca_mulatta_reference_IGLJ
        {
            get { return (byte[])ResourceManager.GetObject("ARPP_Macaca_mulatta_reference_IGLJ", resourceCulture); }
        }

        internal static byte[] ARPP_Macaca_mulatta_reference_IGLV
        {
            get { return (byte[])ResourceManager.GetObject("ARPP_Macaca_mulatta_reference_IGLV", resourceCulture); }
        }

        internal static byte[] Homo_sapiens_IGHV_3
        {
            get { return (byte[])ResourceManager.GetObject("Homo_sapiens_IGHV_3", resourceCulture); }
        }

        internal static byte[] Homo_sapiens_IGHV_4
        {
            get { return (byte[])ResourceManager.GetObject("Homo_sapiens_IGHV_4", resourceCulture); }
        }

        internal static byte[] Homo_sapiens_IGHV_5
        {
            get { return (byte[])ResourceManager.GetObject("Homo_sapiens_IGHV_5", resourceCulture); }
        }

        internal static byte[] IMGT_ARPP_Homo_sapiens_reference_IGHD
        {
            get { return (byte[])ResourceManager.GetObject("IMGT_ARPP_Homo_sapiens_reference_IGHD", resourceCulture); }
        }

        internal static byte[] IMGT_ARPP_Homo_sapiens_reference_IGHJ
        {
            get { return (byte[])ResourceManager.GetObject("IMGT_ARPP_Homo_sapiens_reference_IGHJ", resourceCulture); }
        }

        internal static byte[] IMGT_ARPP_Homo_sapiens_reference_IGHV
        {
            get { return (byte[])ResourceManager.GetObject("IMGT_ARPP_Homo_sapiens_reference_IGHV", resourceCulture); }
        }

        internal static byte[] IMGT_ARPP_Homo_sapiens_reference_IGKJ
        {
            get { return (byte[])ResourceManager.GetObject("IMGT_ARPP_Homo_sapiens_reference_IGKJ", resourceCulture); }
        }

        internal static byte[] IMGT_ARPP_Homo_sapiens_reference_IGKV
        {
            get { return (byte[])ResourceManager.GetObject("IMGT_ARPP_Homo_sapiens_reference_IGKV", resourceCulture); }
        }

        internal static byte[] IMGT_ARPP_Homo_sapiens_reference_IGLJ
        {
            get { return (byte[])ResourceManager.GetObject("IMGT_ARPP_Homo_sapiens_reference_IGLJ", resourceCulture); }
        }

        internal static byte[] IMGT_ARPP_Homo_sapiens_reference_IGLV
        {
            get { return (byte[])ResourceManager.GetObject("IMGT_ARPP_Homo_sapiens_reference_IGLV", resourceCulture); }
        }

        internal static byte[] IMGT_Macaca_mulatta_IGKV_reference
        {
            get { return (byte[])ResourceManager.GetObject("IMGT_Macaca_mulatta_IGKV_reference", resourceCulture); }
        }

        internal static byte[] IMGT_Macaca_mulatta_JK
        {
            get { return (byte[])ResourceManager.GetObject("IMGT_Macaca_mulatta_JK", resourceCulture); }
        }

        internal static byte[] Macaca_mulatta_IGHD_2
        {
            get { return (byte[])ResourceManager.GetObject("Macaca_mulatta_IGHD_2", resourceCulture); }
        }

        internal static byte[] Macaca_mulatta_IGHJ_2
        {
            get { return (byte[])ResourceManager.GetObject("Macaca_mulatta_IGHJ_2", resourceCulture); }
        }

        internal static byte[] Macaca_mulatta_IGHV_2
        {
            get { return (byte[])ResourceManager.GetObject("Macaca_mulatta_IGHV_2", resourceCulture); }
        }

        internal static byte[] Macaca_mulatta_IGHV_3
        {
            get { return (byte[])ResourceManager.GetObject("Macaca_mulatta_IGHV_3", resourceCulture); }
        }

        internal static byte[] Macaca_mulatta_IGHV_4
        {
            get { return (byte[])ResourceManager.GetObject("Macaca_mulatta_IGHV_4", resourceCulture); }
        }

        internal static byte[] Macaca_mulatta_IGHV_5
        {
            get { return (byte[])ResourceManager.GetObject("Macaca_mulatta_IGHV_5", resourceCulture); }
        }

        internal static byte[] Mus_musculus_IGHD_1
        {
            get { return (byte[])ResourceManager.GetObject("Mus_musculus_IGHD_1", resourceCulture); }
        }

        internal static byte[] Mus_musculus_IGHJ_1
        {
            get { return (byte[])ResourceManager.GetObject("Mus_musculus_IGHJ_1", resourceCulture); }
        }

        internal static byte[] Mus_musculus_IGHV_2
        {
            get { return (byte[])ResourceManager.GetObject("Mus_musculus_IGHV_2", resourceCulture); }
        }
    }
}
