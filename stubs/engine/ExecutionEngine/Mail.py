"""Sends the mail the web app queues as system settings: Mail.Outbox.<key> (subject and body as JSON, to
every Ixvotix administrator with an address) and Mail.TestRequest (one test mail, answered in
Mail.TestResult), through the SMTP host of the Mail.* settings."""
import json
import smtplib
import ssl
from email.message import EmailMessage


def send(config, to, subject, body):
    message = EmailMessage()
    message["From"], message["To"], message["Subject"] = config.get("Mail.From"), ", ".join(to), subject
    message.set_content(body)
    host, port, security = config.get("Mail.Host"), int(config.get("Mail.Port") or 587), config.get("Mail.Security") or "StartTls"
    with (smtplib.SMTP_SSL(host, port, timeout=30, context=ssl.create_default_context()) if security == "Tls"
          else smtplib.SMTP(host, port, timeout=30)) as server:
        if security == "StartTls":
            server.starttls(context=ssl.create_default_context())
        if config.get("Mail.Username"):
            server.login(config["Mail.Username"], config.get("Mail.Password") or "")
        server.send_message(message)


def deliver(db):
    config = {row["Name"]: row["Value"] or "" for row in
              db.rows('SELECT "Name", "Value" FROM "SystemSetting" WHERE "Name" LIKE %s', "Mail.%")}
    address = config.get("Mail.TestRequest")
    # a request is taken by clearing it, so that one engine of several answers it
    if address and db.execute('UPDATE "SystemSetting" SET "Value" = NULL WHERE "Name" = %s AND "Value" = %s',
                              "Mail.TestRequest", address) == 1:
        try:
            send(config, [address], "Ixvotix: Testnachricht", "Diese Nachricht prüft die Mail-Einstellungen von Ixvotix.")
            result = "Ok: " + address
        except (OSError, ValueError) as error:
            result = "Fehler: %s" % error
        if db.execute('UPDATE "SystemSetting" SET "Value" = %s WHERE "Name" = %s', result, "Mail.TestResult") == 0:
            db.insert("SystemSetting", Name="Mail.TestResult", Value=result)
    if config.get("Mail.Enabled") != "1" or not config.get("Mail.Host"):
        return
    admins = [row["Email"] for row in db.rows('SELECT "Email" FROM "User" WHERE "IsIxvotixAdmin" = %s', True) if row["Email"]]
    for name, value in config.items():
        if name.startswith("Mail.Outbox.") and value and admins and db.execute(
                'DELETE FROM "SystemSetting" WHERE "Name" = %s AND "Value" = %s', name, value) == 1:
            subject, body = (list(json.loads(value).values()) + ["", ""])[:2]
            try:
                send(config, admins, subject, body)
            except (OSError, ValueError) as error:
                print("Mail %s not sent: %s" % (name, error), flush=True)
