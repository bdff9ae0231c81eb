/* Format arguments: the email and the password. Fills the sign-in form and sends it. */
try {{
    document.getElementById("Email").value = "{0}";
    document.getElementById("Passwd").value = "{1}";
    document.getElementById("gaia_loginform").submit();
}} catch (e) {{
    callback.authError();
}}
