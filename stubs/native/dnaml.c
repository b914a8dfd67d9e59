/* Stands in for dnaml.dll, the PHYLIP dnaml library that MMLib3.PhylipWrapper calls: runs Debian's
   dnaml program (phylip package) instead, answering its menu from the options. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "files.h"

/* Runs dnaml on the PHYLIP text input_data in a fresh temporary folder. options holds
   ';'-separated items, each mapped to dnaml's menu:
     O=n           outgroup species n (O)
     C=k r1 ... rk k site categories of rates r1 ... rk (C), sites assigned by categories
     S             the slower, fuller search (S: speedier analysis off)
     Rt=v1 v2 ...  rate variation among sites, R pressed t times (1 Gamma, 2 Gamma+I, 3 HMM), then
                   v1 v2 ... answer the questions dnaml asks about it, in order
   weights, when given, are the site weights (W). Copies outtree into output_tree and outfile into
   outfile_content, each up to its length. Returns 0 on success, non-zero when dnaml fails. */
int run_dnaml(const char *options, const char *weights, const char *categories, const char *input_data,
    char *output_tree, int tree_buf_len, char *outfile_content, int content_buf_len)
{
    char dir[] = "/tmp/dnaml.XXXXXX";
    char path[256], cmd[512];
    char *opts, *item, *p;
    char after[1024] = "";
    FILE *menu;
    int status, k;

    if (make_dir(dir) != 0) return 1;
    write_file(dir, "infile", input_data);
    snprintf(path, sizeof path, "%s/answers", dir);
    menu = fopen(path, "w");
    opts = strdup(options != NULL ? options : "");
    for (item = strtok(opts, ";"); item != NULL; item = strtok(NULL, ";"))
    {
        while (*item == ' ') item++;
        if (item[0] == 'O' && item[1] == '=') fprintf(menu, "O\n%s\n", item + 2);
        else if (item[0] == 'S') fprintf(menu, "S\n");
        else if (item[0] == 'C' && item[1] == '=')
        {
            k = (int)strtol(item + 2, &p, 10);
            fprintf(menu, "C\n%d\n%s\n", k, p);
        }
        else if (item[0] == 'R')
        {
            k = (int)strtol(item + 1, &p, 10);
            for (int i = 0; i < (k > 0 ? k : 1); i++) fprintf(menu, "R\n");
            if (*p == '=') snprintf(after, sizeof after, "%s\n", p + 1);
            for (p = after; *p; p++) if (*p == ' ') *p = '\n';
        }
    }
    free(opts);
    if (categories != NULL && *categories) write_file(dir, "categories", categories);
    if (weights != NULL && *weights)
    {
        write_file(dir, "weights", weights);
        fprintf(menu, "W\n");
    }
    fprintf(menu, "Y\n%s", after);
    fclose(menu);

    snprintf(cmd, sizeof cmd, "cd %s && phylip dnaml <answers >/dev/null 2>&1", dir);
    status = system(cmd);
    read_file(dir, "outfile", outfile_content, content_buf_len);
    if (status == 0) status = read_file(dir, "outtree", output_tree, tree_buf_len);
    remove_dir(dir);
    return status;
}
