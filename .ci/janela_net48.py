import subprocess, re, os, sys
projdir='/work/wt/janela/004_ValvotraCore'
excl=set(l.strip() for l in open(sys.argv[1])) if len(sys.argv)>1 else set()
def write():
    with open(os.path.join(projdir,'Excluidos.net48.props'),'w') as f:
        f.write('<Project>\n  <!-- Só no build net48 (a janela, 003, no Mono): arquivos que nenhum caminho da janela alcança, ou que dependem de\n       APIs do .NET 5+ sem substituto para o .NET Framework (Guid big-endian, FileStreamOptions, await using em Stream, Rune,\n       ECDiffieHellman.DeriveRawSecretAgreement, DSASignatureFormat, links simbólicos, ...). No net10.0 todos compilam. -->\n  <ItemGroup Condition="\'$(TargetFramework)\' == \'net48\'">\n')
        for p in sorted(excl): f.write(f'    <Compile Remove="{p}" />\n')
        f.write('  </ItemGroup>\n</Project>\n')
for it in range(40):
    write()
    out=subprocess.run(['dotnet','build','Valvotra.Core.csproj','-f','net48','--no-restore','-v','q','-clp:NoSummary'],cwd=projdir,capture_output=True,text=True).stdout
    errs=[l for l in out.splitlines() if ': error ' in l]
    files=set()
    for l in errs:
        m=re.match(r'\s*(/[^(]+)\(\d+,\d+\): error',l)
        if m:
            rel=os.path.relpath(m.group(1),projdir)
            if rel.startswith('..') or rel.startswith('obj/'): print('OUTSIDE',l[:200]); continue
            files.add(rel)
    print(f'iter {it}: {len(errs)} errors, {len(files)} files',flush=True)
    if not errs: break
    if not files: print('\n'.join(sorted(set(errs))[:30])); break
    excl|=files
