namespace TorsaNia
{
    public static class Texts
    {
        public const string Usage =
"DW BackupWächter - Nutzung" + "\n" +
"" + "\n" +
"EINRICHTEN" + "\n" +
"- Quellordner: 'Ordner hinzufügen ...' wählt die Ordner, die gesichert werden sollen. Sie werden nur gelesen, nie verändert." + "\n" +
"- Ziel: USB-Stick, externe Platte oder Netzlaufwerk wählen. Das Ziel darf nicht in einem Quellordner liegen." + "\n" +
"  Im Ziel entsteht der Ordner 'BackupWaechter' mit den Unterordnern aktuell, versionen, pruefliste und protokoll." + "\n" +
"" + "\n" +
"SICHERN" + "\n" +
"- 'Vorschau' zeigt, was kopiert würde, und verändert nichts." + "\n" +
"- 'Jetzt sichern' kopiert Neues und Geändertes (beim ersten Mal alles). Zuerst wird geprüft, ob im Ziel genug Platz ist." + "\n" +
"- Geänderte oder in der Quelle gelöschte Dateien wandern im Ziel nach 'versionen\\<Datum_Uhrzeit>'. Es wird nichts endgültig gelöscht." + "\n" +
"- Gesperrte oder nicht lesbare Dateien werden übersprungen und im Protokoll genannt. Der Lauf geht weiter." + "\n" +
"- 'Abbrechen' beendet den Lauf sauber. Bereits kopierte Dateien bleiben gültig, der nächste Lauf macht weiter." + "\n" +
"- Jede Sicherung schreibt eine SHA-256-Prüfliste und ein Protokoll ins Ziel." + "\n" +
"- Option 'Genau vergleichen': Auch bei gleicher Größe und Zeit werden die Inhalte per SHA-256 verglichen (langsamer)." + "\n" +
"" + "\n" +
"PRÜFEN" + "\n" +
"- 'Sicherung prüfen' vergleicht alle Dateien im Ziel mit der Prüfliste (SHA-256) und meldet fehlende, veränderte oder nicht lesbare Dateien." + "\n" +
"- Option 'Nach dem Sichern prüfen': macht das automatisch nach jeder Sicherung." + "\n" +
"- 'Wiederherstellungstest ...' holt eine zufällige Stichprobe (oder alle Dateien) in einen getrennten Testordner zurück" + "\n" +
"  und vergleicht sie mit der Prüfliste. Der Testordner darf weder im Ziel noch in einem Quellordner liegen." + "\n" +
"" + "\n" +
"STATUS UND ERINNERUNG" + "\n" +
"- Oben steht in Klartext, wann zuletzt gesichert wurde und ob alle Dateien geprüft sind." + "\n" +
"- 'Erinnern nach ... Tagen': ist die letzte Sicherung älter, wird der Status als überfällig markiert." + "\n" +
"- 'Tägliche Erinnerung einrichten ...' legt auf Ihren ausdrücklichen Wunsch eine geplante Aufgabe in der Windows-Aufgabenplanung an" + "\n" +
"  (nur für Ihr Benutzerkonto). Sie zeigt nur eine Erinnerung an und sichert nichts. 'Erinnerung entfernen' löscht sie wieder." + "\n" +
"" + "\n" +
"KOMMANDOZEILE" + "\n" +
"  TorsaNia.exe --status | --probelauf | --sichern | --pruefen | --wiederherstellungstest [Ordner] | --help | --version" + "\n" +
"  Optionen: --quelle <Ordner> (mehrfach), --ziel <Ordner>, --konfig <Datei>, --genau, --alle, --anzahl <n>, --neues-ziel" + "\n" +
"  '--probelauf' ändert nichts im Ziel, '--sichern' kopiert wirklich. Ohne --quelle/--ziel gelten die gespeicherten Einstellungen." + "\n" +
"  Erinnerung: --erinnerung [--text], --aufgabe-anlegen [HH:mm], --aufgabe-entfernen, --aufgabe-status" + "\n" +
"  Rückgabewert: 0 = in Ordnung, 1 = mit Hinweisen (zum Beispiel übersprungene Dateien), 2 = Fehler oder Abbruch." + "\n" +
"" + "\n" +
"WICHTIG" + "\n" +
"- Die Sicherung ist nicht verschlüsselt. Bewahren Sie Stick oder Platte sicher auf." + "\n" +
"- Eine einzige Kopie ist keine vollständige Datensicherung. Halten Sie nach Möglichkeit ein zweites Ziel an einem anderen Ort bereit." + "\n" +
"- Alte Versionen im Ordner 'versionen' löscht das Programm nie; das können Sie bei Platzmangel selbst im Explorer tun." + "\n" +
"" + "\n" +
"DATENSCHUTZ" + "\n" +
"- Alles geschieht lokal. Es gibt keine Netzwerkverbindung des Programms, keine Telemetrie, keine Konten." + "\n" +
"- Einstellungen: %APPDATA%\\TorsaNia\\konfig.txt" + "\n" +
"" + "\n" +
"Lizenz: MIT. Keine Gewährleistung." + "\n" +
"Kontakt: https://tools.example/";

        public const string CliHelp =
"DW BackupWächter 1.1.1 - einfache Sicherung mit Prüfliste, Wiederherstellungstest und Erinnerung" + "\n" +
"" + "\n" +
"Aufruf:" + "\n" +
"  TorsaNia.exe                       Oberfläche starten" + "\n" +
"  TorsaNia.exe --status              Status in Klartext (Rückgabewert 0 ok, 1 Hinweis, 2 Problem)" + "\n" +
"  TorsaNia.exe --probelauf           zeigt, was gesichert würde; ändert nichts" + "\n" +
"  TorsaNia.exe --sichern             Sicherung ausführen (Quelle wird nur gelesen)" + "\n" +
"  TorsaNia.exe --pruefen             Sicherung gegen die SHA-256-Prüfliste prüfen" + "\n" +
"  TorsaNia.exe --wiederherstellungstest [Ordner] [--alle] [--anzahl n]" + "\n" +
"                                             Stichprobe in einen Testordner zurückholen und vergleichen" + "\n" +
"  TorsaNia.exe --erinnerung [--text] erinnert, wenn die Sicherung überfällig ist" + "\n" +
"  TorsaNia.exe --aufgabe-anlegen [HH:mm] | --aufgabe-entfernen | --aufgabe-status" + "\n" +
"  TorsaNia.exe --help | --version" + "\n" +
"" + "\n" +
"Optionen: --quelle <Ordner> (mehrfach), --ziel <Ordner>, --konfig <Datei>, --genau (Prüfsummen vergleichen)," + "\n" +
"          --neues-ziel (anderes Ziel als bisher ausdrücklich bestätigen)" + "\n" +
"Ohne --quelle/--ziel werden die gespeicherten Einstellungen aus %APPDATA%\\TorsaNia\\konfig.txt benutzt." + "\n" +
"Im Ziel wird nichts endgültig gelöscht. Keine Netzwerkverbindung, keine Telemetrie.";
    }
}
