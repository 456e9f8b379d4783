/*
 * BrisaRa Ac.jsx: the Illustrator menu script (File > Scripts > BrisaRa Ac) that
 * --install-script copies into Illustrator's Scripts folders. It starts Illustrator2BrisaRa.exe;
 * when the program already runs, the new start brings that window to the front and exits
 * (single instance). The program is found through the shortcuts the installer makes (Start menu,
 * desktop), else through the install folder recorded in the per-user uninstall registry entry.
 * String literals use \u escapes, so the file reads the same in any encoding Illustrator assumes.
 */
(function () {
    if ($.os.indexOf('Windows') < 0) { alert('BrisaRa yaln\u0131zca Windows\'ta \u00e7al\u0131\u015f\u0131r.'); return; }
    var lnk = [Folder.userData.fsName + '/Microsoft/Windows/Start Menu/Programs/Illustrator2BrisaRa.lnk',
        Folder.desktop.fsName + '/Illustrator2BrisaRa.lnk'], i, f;
    for (i = 0; i < lnk.length; i++) {
        f = new File(lnk[i]);
        if (f.exists && f.execute()) return;
    }
    // Kısayol yoksa: kurulum klasörü kayıt defterinden okunur, exe küçük bir VBScript ile başlatılır (metni yalnız ASCII).
    var vbs = new File(Folder.temp.fsName + '/brisara-ac.vbs');
    if (!vbs.open('w')) { alert('BrisaRa ba\u015flat\u0131lamad\u0131: ge\u00e7ici dosya yaz\u0131lamad\u0131.'); return; }
    vbs.writeln('On Error Resume Next');
    vbs.writeln('Set sh = CreateObject("WScript.Shell")');
    vbs.writeln('d = sh.RegRead("HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Illustrator2BrisaRa\\InstallLocation")');
    vbs.writeln('If Err.Number <> 0 Or d = "" Then');
    vbs.writeln('  MsgBox "BrisaRa (Illustrator2BrisaRa) kurulu bulunamad" & ChrW(305) & ".", 48, "BrisaRa Ac"');
    vbs.writeln('Else');
    vbs.writeln('  sh.Run """" & d & "\\Illustrator2BrisaRa.exe""", 1, False');
    vbs.writeln('End If');
    vbs.close();
    if (!vbs.execute()) alert('BrisaRa ba\u015flat\u0131lamad\u0131.');
})();
