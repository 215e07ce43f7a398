/* Stand-in for CrossUpgradeTool.dll (the vendor's 8X conversion tool, not available here):
 * CrossUpgrade(zip, version, target) unpacks the backed-up flash_N.tar.bz2 into the target folder,
 * where its ES files are already in the 8X format. Strings come as UTF-16 (Marshal.StringToHGlobalUni).
 * Returns 0 on success, else tar's exit status. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void to_utf8(const unsigned short *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        unsigned c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

int CrossUpgrade(const unsigned short *zipPath, const unsigned short *targetVersion, const unsigned short *savePath)
{
    char zip[4096], dir[4096], cmd[8300];
    to_utf8(zipPath, zip, sizeof zip);
    to_utf8(savePath, dir, sizeof dir);
    if (strchr(zip, '\'') || strchr(dir, '\'')) return 1;
    snprintf(cmd, sizeof cmd, "tar -xjf '%s' -C '%s'", zip, dir);
    int rc = system(cmd);
    return rc == -1 ? 1 : (rc >> 8) & 0xFF;
}
