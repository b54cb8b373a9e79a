<%@ Page Language="C#" Inherits="WebDKS.Calendar" EnableViewState="false" %>
<html>
<head><title>Свод-WEB: календарь</title></head>
<body>
<form id="Form1" runat="server">
<input type="button" value="Показать задачи" onclick="ShowTasks()" />
<table id="tasks" border="1"></table>
</form>
<script type="text/javascript">
function OpenNewWindow(url) { window.open(url); }
function ShowTasks() {
    var d = new Date(), res = WebDKS.Calendar.GetTasks(d.getFullYear(), d.getMonth() + 1), t = document.getElementById('tasks');
    while (t.rows.length) t.deleteRow(0);
    if (res.error) { t.insertRow(0).insertCell(0).innerText = res.error.Message; return; }
    for (var i = 0; i < res.value.length; i++) {
        var task = res.value[i], r = t.insertRow(-1), a = document.createElement('a');
        r.insertCell(-1).innerText = task.Date;
        r.insertCell(-1).innerText = task.FormCode + ' ' + task.FormName;
        r.insertCell(-1).innerText = task.OrgName + ' / ' + task.BudnName;
        r.insertCell(-1).innerText = task.Task + ' (' + task.Stage + ')';
        a.href = task.HyperLink; a.innerText = 'Открыть';
        r.insertCell(-1).appendChild(a);
    }
}
ShowTasks();
</script>
</body>
</html>
