<%@ Application Inherits="DRANOTRA.FrontEnd.Service.Global" %>
