<%@ Page Language="C#" %>
<%@ Register Assembly="WebTeh" Namespace="CalvoTia.WebTeh" TagPrefix="teh" %>
<!DOCTYPE html>
<html>
<head>
    <title>WebTeh example</title>
    <script>
        // The control's script calls this once the editor is made.
        function ControlCreated(editor) {
            document.title = "WebTeh example: editor ready";
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <teh:WebTeh ID="Editor" runat="server" Data='He said "hello".'
            Position="relative" Left="10" Top="10" ZOrder="1" Border="2px solid gray"
            ShowMenu="false" ShowRuler="false" WordWrap="true" RTFOutput="false" />
        <p>
            <asp:Button ID="Save" runat="server" Text="Save" OnClientClick="SaveEditor();" />
            <%-- after the editor, whose rendering checks the licence --%>
            Licence status: <%= CalvoTia.WebTeh.WebTeh.TerGetLicenseStatus() %>
        </p>
    </form>
</body>
</html>
