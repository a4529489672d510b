/* Stand-in for Windows' shlwapi.dll under Mono (loaded as libshlwapi.so): StrCmpLogicalW compares
   UTF-16 names as Explorer sorts them, runs of digits by their value, other characters ignoring case. */
#include <wctype.h>

typedef unsigned short wchar16;

static int is_digit(wchar16 c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const wchar16 *x, const wchar16 *y)
{
    while (*x && *y) {
        if (is_digit(*x) && is_digit(*y)) {
            const wchar16 *xs, *ys;
            int xn = 0, yn = 0, diff = 0;
            while (*x == '0') x++;
            while (*y == '0') y++;
            for (xs = x; is_digit(*x); x++) xn++;
            for (ys = y; is_digit(*y); y++) yn++;
            if (xn != yn) return xn < yn ? -1 : 1;
            for (; xn > 0 && diff == 0; xn--, xs++, ys++) diff = *xs - *ys;
            if (diff) return diff < 0 ? -1 : 1;
        } else {
            wint_t a = towlower(*x++), b = towlower(*y++);
            if (a != b) return a < b ? -1 : 1;
        }
    }
    return *x ? 1 : (*y ? -1 : 0);
}
