<%@ WebService Language="C#" Class="Valbeto.MailGateway.Common.MailRoom.MailDrop, Valbeto.MailGateway.Common" %>
