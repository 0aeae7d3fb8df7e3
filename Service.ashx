<%@ WebHandler Language="C#" Class="Evdevo.BrisaRa.Service" %>
