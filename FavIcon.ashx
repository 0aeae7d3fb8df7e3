<%@ WebHandler Language="C#" Class="Evdevo.BrisaRa.FavIconHandler" %>
