/* Stand-in for Windows' advapi32: ConvertSidToStringSid, called by ADHelper.ConvertByteToStringSid. */
#include <stdio.h>
#include <stdlib.h>

int ConvertSidToStringSid(const unsigned char *sid, char **stringSid)
{
    if (sid[0] != 1)
        return 0;
    unsigned long long authority = 0;
    for (int i = 2; i < 8; i++)
        authority = authority << 8 | sid[i];
    char *text = malloc(256), *end = text + sprintf(text, "S-1-%llu", authority);
    for (int i = 0; i < sid[1]; i++)
    {
        const unsigned char *sub = sid + 8 + 4 * i;
        end += sprintf(end, "-%u", sub[0] | sub[1] << 8 | sub[2] << 16 | (unsigned)sub[3] << 24);
    }
    *stringSid = text;
    return 1;
}
