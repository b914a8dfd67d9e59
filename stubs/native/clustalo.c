/* Stands in for clustalo.dll, the Clustal Omega library that MMLib3.ClustalWrapper calls: aligns
   with Debian's clustalo program instead. */
#include <stdio.h>
#include <stdlib.h>
#include "files.h"

/* Aligns the FASTA text input_data and copies the aligned FASTA into align_output, at most
   align_buf_len characters with the terminating zero. options, when given, are further clustalo
   command-line options. Returns 0 on success, non-zero when clustalo fails. */
int run_clustalo(const char *options, const char *input_data, char *align_output, int align_buf_len)
{
    char dir[] = "/tmp/clustalo.XXXXXX";
    char cmd[4096];
    int status;

    if (make_dir(dir) != 0) return 1;
    status = write_file(dir, "in.fa", input_data);
    if (status == 0)
    {
        snprintf(cmd, sizeof cmd, "clustalo -i %s/in.fa -o %s/out.fa --outfmt=fa --force %s >/dev/null 2>&1",
            dir, dir, options != NULL ? options : "");
        status = system(cmd);
    }
    if (status == 0) status = read_file(dir, "out.fa", align_output, align_buf_len);
    remove_dir(dir);
    return status;
}
