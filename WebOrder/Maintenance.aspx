<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head>
    <title><%: WebConfigINI.value(WebConfigINI.SectionName.WebOrderConfig, WebConfigINI.SettingName.MaintenanceTitle) %></title>
</head>
<body>
    <h1><%: WebConfigINI.value(WebConfigINI.SectionName.WebOrderConfig, WebConfigINI.SettingName.MaintenanceTitle) %></h1>
    <p><%: WebConfigINI.value(WebConfigINI.SectionName.WebOrderConfig, WebConfigINI.SettingName.MaintenanceContent) %></p>
    <footer><%: WebConfigINI.value(WebConfigINI.SectionName.WebOrderConfig, WebConfigINI.SettingName.MaintenanceFooter) %></footer>
</body>
</html>
