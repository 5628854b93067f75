<%@ Control Language="C#" Inherits="Episerver.Marketing.Connector.Pardot.Views.Admin.SettingsControl" %>
<h2 id="controlDescription" runat="server"></h2>
<p id="pErrorMessage" runat="server" visible="false" class="error"></p>
<p id="pStatusMessage" runat="server" visible="false" class="status"></p>
<div><asp:Label ID="lblConnectorName" runat="server" AssociatedControlID="uxConnectorName" Text="Name" />
    <asp:TextBox ID="uxConnectorName" runat="server" /> <asp:Label ID="uxConnectorNameRequired" runat="server" Text="*" /></div>
<div><asp:Label ID="lblEmail" runat="server" AssociatedControlID="uxEmail" />
    <asp:TextBox ID="uxEmail" runat="server" /> <asp:Label ID="emailRequired" runat="server" Text="*" /></div>
<div><asp:Label ID="lblPassword" runat="server" AssociatedControlID="uxPassword" />
    <asp:TextBox ID="uxPassword" runat="server" /> <asp:Label ID="passwordRequired" runat="server" Text="*" /></div>
<div><asp:Label ID="lblToken" runat="server" AssociatedControlID="uxToken" />
    <asp:TextBox ID="uxToken" runat="server" /> <asp:Label ID="tokenRequired" runat="server" Text="*" /></div>
<div><asp:Label ID="lblConsumerKey" runat="server" AssociatedControlID="uxConsumerKey" />
    <asp:TextBox ID="uxConsumerKey" runat="server" /> <asp:Label ID="consumerKeyRequired" runat="server" Text="*" /></div>
<div><asp:Label ID="lblConsumerSecret" runat="server" AssociatedControlID="uxConsumerSecret" />
    <asp:TextBox ID="uxConsumerSecret" runat="server" /> <asp:Label ID="consumerSecretRequired" runat="server" Text="*" /></div>
<div><asp:Label ID="lblPardotBusinessUnitId" runat="server" AssociatedControlID="uxPardotBusinessUnitId" />
    <asp:TextBox ID="uxPardotBusinessUnitId" runat="server" /> <asp:Label ID="pardotBusinessUnitIdRequired" runat="server" Text="*" /></div>
<div><asp:Label ID="lblApiVersion" runat="server" AssociatedControlID="uxApiVersion" />
    <asp:DropDownList ID="uxApiVersion" runat="server"><asp:ListItem Value="3" /><asp:ListItem Value="4" /></asp:DropDownList></div>
<div><asp:Label ID="lblUpdateEntity" runat="server" AssociatedControlID="uxUpdateEntity" />
    <asp:DropDownList ID="uxUpdateEntity" runat="server" /></div>
<div><asp:Label ID="lblSalesforceAccountType" runat="server" AssociatedControlID="uxSalesforceAccountType" />
    <asp:DropDownList ID="uxSalesforceAccountType" runat="server"><asp:ListItem Value="false" Text="Production" /><asp:ListItem Value="true" Text="Sandbox" /></asp:DropDownList></div>
<div><asp:Label ID="lblPardotAccountType" runat="server" AssociatedControlID="uxPardotAccountType" />
    <asp:DropDownList ID="uxPardotAccountType" runat="server"><asp:ListItem Value="false" Text="Production" /><asp:ListItem Value="true" Text="Demo" /></asp:DropDownList></div>
<asp:Button ID="uxSave" runat="server" Text="Save" OnClick="SaveClick" />
