MODULE Utility
    CONST num Speed := 100;
ENDMODULE
