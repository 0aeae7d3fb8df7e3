<%@ WebHandler Language="C#" Class="Evdevo.BrisaRa.ScriptHandler" %>
