#pragma warning disable 1591

namespace ZenteVik.Nucleus_Document {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9037.0")]
    public delegate void CheckoutPrerequisites1CompletedEventHandler(object sender, CheckoutPrerequisites1CompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9037.0")]
    public delegate void BulkReplaceCompletedEventHandler(object sender, BulkReplaceCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9037.0")]
    public delegate void BulkAddAssoDocumentCompletedEventHandler(object sender, BulkAddAssoDocumentCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9037.0")]
    public delegate void AddAssoFileCompletedEventHandler(object sender, AddAssoFileCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9037.0")]
    public delegate void DeleteAssoFileCompletedEventHandler(object sender, DeleteAssoFileCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9037.0")]
    public delegate void CreatePDFCompletedEventHandler(object sender, CreatePDFCompletedEventArgs e);
    public partial class CheckoutPrerequisites1CompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal CheckoutPrerequisites1CompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class BulkReplaceCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal BulkReplaceCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class BulkAddAssoDocumentCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal BulkAddAssoDocumentCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class AddAssoFileCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal AddAssoFileCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class DeleteAssoFileCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal DeleteAssoFileCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }

    public partial class CreatePDFCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        internal CreatePDFCompletedEventArgs(System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { }
    }
}

#pragma warning restore 1591
