[System.ServiceModel.ServiceContractAttribute(Namespace="http://localhost:9093/managementsvc.wsdl", ConfigurationName="managementsvcPortType")]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public interface managementsvcPortType
{
    
    [System.ServiceModel.OperationContractAttribute(Action="")]
    StartSessionResponse StartSession(StartSessionRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="")]
    StopSessionResponse StopSession(StopSessionRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="")]
    SendMessageResponse SendMessage(SendMessageRequest request);
}
