[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="StartSession", WrapperNamespace="urn:managementsvc", IsWrapped=true)]
public partial class StartSessionRequest {
    
    public StartSessionRequest() {
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="StartSessionResponse", WrapperNamespace="urn:managementsvc", IsWrapped=true)]
public partial class StartSessionResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="urn:managementsvc", Order=0)]
    public int ErrorCode;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="urn:managementsvc", Order=1)]
    public string SessionID;
    
    public StartSessionResponse() {
    }
    
    public StartSessionResponse(int ErrorCode, string SessionID) {
        this.ErrorCode = ErrorCode;
        this.SessionID = SessionID;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
[System.ServiceModel.MessageContractAttribute(WrapperName="StopSession", WrapperNamespace="urn:managementsvc", IsWrapped=true)]
public partial class StopSessionRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="urn:managementsvc", Order=0)]
    public string SessionID;
    
    public StopSessionRequest() {
    }
    
    public StopSessionRequest(string SessionID) {
        this.SessionID = SessionID;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
[System.ServiceModel.MessageContractAttribute(WrapperName="StopSessionResponse", WrapperNamespace="urn:managementsvc", IsWrapped=true)]
public partial class StopSessionResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="urn:managementsvc", Order=0)]
    public System.Nullable<int> ErrorCode;
    
    public StopSessionResponse() {
    }
    
    public StopSessionResponse(System.Nullable<int> ErrorCode) {
        this.ErrorCode = ErrorCode;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="SendMessage", WrapperNamespace="urn:managementsvc", IsWrapped=true)]
public partial class SendMessageRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="urn:managementsvc", Order=0)]
    public string SessionID;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="urn:managementsvc", Order=1)]
    public string MessageClass;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="urn:managementsvc", Order=2)]
    public string MessageInput;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="urn:managementsvc", Order=3)]
    public int Response;
    
    public SendMessageRequest() {
    }
    
    public SendMessageRequest(string SessionID, string MessageClass, string MessageInput, int Response) {
        this.SessionID = SessionID;
        this.MessageClass = MessageClass;
        this.MessageInput = MessageInput;
        this.Response = Response;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ServiceModel.MessageContractAttribute(WrapperName="SendMessageResponse", WrapperNamespace="urn:managementsvc", IsWrapped=true)]
public partial class SendMessageResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="urn:managementsvc", Order=0)]
    public int ErrorCode;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="urn:managementsvc", Order=1)]
    public string MessageOutput;
    
    public SendMessageResponse() {
    }
    
    public SendMessageResponse(int ErrorCode, string MessageOutput) {
        this.ErrorCode = ErrorCode;
        this.MessageOutput = MessageOutput;
    }
}
