MODULE MainModule
    PERS bool IsValid := FALSE;
    VAR num Counter := 0;

    PROC main()
        Counter := Counter + 1;
    ENDPROC
ENDMODULE
